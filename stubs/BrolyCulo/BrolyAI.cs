// Stand-in for the other mod's enemy (CustomEnnemies.BrolyAI in ModAuthorTwo.BrolyCulo), the one the
// plugin reskins: its body, voice and step sounds, and the members the plugin hooks, under the names
// and parameter names its Harmony postfixes bind to. Each does the plain thing its name says.
using System.Runtime.CompilerServices;
using UnityEngine;

namespace CustomEnnemies
{
    public class BrolyAI : EnemyAI
    {
        public bool attackingPlayer;
        public AudioSource stepSound;

        // The enemy's prefab: the original body renderers, and its voice carrying the game's own
        // chase clip.
        private void Awake()
        {
            foreach (string part in new[] { "Broly", "Ass_L", "Ass_R" })
            {
                new GameObject(part).AddComponent<SkinnedMeshRenderer>().transform.SetParent(transform, false);
            }
            GameObject voice = new GameObject("CreatureVoice");
            voice.transform.SetParent(transform, false);
            creatureVoice = voice.AddComponent<AudioSource>();
            creatureVoice.clip = new AudioClip("TucaDonka");
            creatureVoice.loop = true;
            GameObject steps = new GameObject("StepSound");
            steps.transform.SetParent(transform, false);
            stepSound = steps.AddComponent<AudioSource>();
            stepSound.clip = new AudioClip("BrolySteps");
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void Start()
        {
            base.Start();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void AttackPlayerClientRpc()
        {
            attackingPlayer = true;
        }

        // The native position stream: the server sends it to the clients.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SendPosStream(Vector3 pos, float yaw, bool final)
        {
            if (IsServer) PosStreamClientRpc(pos, yaw, final);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void PosStreamClientRpc(Vector3 pos, float yaw, bool final)
        {
            transform.position = pos;
            transform.rotation = Quaternion.Euler(0f, yaw, 0f);
            serverPosition = pos;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void MuteSteps(bool mute)
        {
            stepSound.mute = mute;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SendChargeSlam(Vector3 position)
        {
            SpawnBlast(position, 3f, 6f, 50f, 20f);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SpawnDoorExplosion(Vector3 center)
        {
            SpawnBlast(center, 2f, 5f, 30f, 15f);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SpawnBlast(Vector3 center, float killRange, float damageRange, float damage, float force)
        {
            GameObject blast = Instantiate(StartOfRound.Instance.explosionPrefab, center, Quaternion.identity, null);
            blast.SetActive(true);
            Destroy(blast, 10f);
        }
    }
}
