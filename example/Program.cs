// The start. It does the host's part and no more: the loader loads the plugins folder (the first
// argument, or BepInEx/plugins beside this program), then the game runs its frames with its own
// objects, a host with one client connected, and one spawned BrolyAI that it moves, stops, sets to
// chase and makes attack, and that sends its position stream and effects as the plus variant does.
using System;
using System.IO;
using System.Linq;
using BepInEx.Bootstrap;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;

namespace ZBrolyReskin.Example
{
    public static class Program
    {
        /// <summary>
        /// Every frame advances time by this fixed step of 1/60 s, so the walk below moves 3 ×
        /// Frame = 0.05 units per frame.
        /// </summary>
        private const float Frame = 1f / 60f;

        public static void Main(string[] args)
        {
            // Each plugin's Awake runs inside Start, when its component is added, so it runs
            // before any of the game objects below exist; its Start waits for the first frame
            // step.
            Chainloader.Start(args.Length > 0 ? args[0] : Path.Combine(AppContext.BaseDirectory, "BepInEx", "plugins"));

            GameObject explosion = new GameObject("Explosion");
            // Kept inactive, so its behaviours get no Awake and no frames; StartOfRound only holds
            // it.
            explosion.SetActive(false);
            new GameObject("StartOfRound").AddComponent<StartOfRound>().explosionPrefab = explosion;
            new GameObject("HUD").AddComponent<HUDManager>();
            new GameObject("GameNetworkManager").AddComponent<GameNetworkManager>().localPlayerController = new GameObject("Player").AddComponent<PlayerControllerB>();
            new GameObject("RoundManager").AddComponent<RoundManager>().mapPropsContainer = new GameObject("Environment");
            NetworkManager network = new GameObject("NetworkManager").AddComponent<NetworkManager>();
            network.StartHost();
            // After StartHost the connected ids are 0, the host, and this 1.
            network.ConnectClient(1);

            // The type is found by name among the loaded assemblies, so this program builds
            // without a reference to the plugin; the first assembly that has the type wins.
            Type brolyType = AppDomain.CurrentDomain.GetAssemblies().Select(a => a.GetType("CustomEnnemies.BrolyAI")).FirstOrDefault(t => t != null);
            if (brolyType == null)
            {
                Debug.Log("[Game] No BrolyAI in the plugins folder; the round runs without it.");
                FrameLoop.Run(1f, Frame);
                return;
            }

            GameObject go = new GameObject("BrolyCulo");
            // The NetworkObject goes on first, so it is already there when the enemy's Awake runs
            // inside AddComponent; spawning afterwards makes the host, id 0, the owner.
            go.AddComponent<NetworkObject>();
            EnemyAI enemy = (EnemyAI)go.AddComponent(brolyType);
            go.GetComponent<NetworkObject>().SpawnWithOwnership(NetworkManager.ServerClientId);
            // dynamic lets the plugin's own members be called; a member that does not exist throws
            // at the call.
            dynamic broly = enemy;
            Debug.Log("[Game] BrolyAI spawned");
            // Run(0.5, 1/60) steps 30 frames, because the half-step margin in its loop condition
            // keeps float drift from adding a 31st.
            FrameLoop.Run(0.5f, Frame);

            Debug.Log("[Game] BrolyAI walks");
            // 120 frames of 0.05 units each move the enemy six units along z in two seconds.
            for (int i = 0; i < 120; i++)
            {
                go.transform.position += new Vector3(0f, 0f, 3f * Frame);
                broly.SendPosStream(go.transform.position, 0f, false);
                FrameLoop.Step(Frame);
            }
            broly.SendPosStream(go.transform.position, 0f, true);
            broly.MuteSteps(true);
            Debug.Log("[Game] BrolyAI stops");
            FrameLoop.Run(1f, Frame);

            Debug.Log("[Game] BrolyAI chases");
            enemy.currentBehaviourStateIndex = 1;
            FrameLoop.Run(1f, Frame);
            Debug.Log("[Game] BrolyAI attacks");
            broly.AttackPlayerClientRpc();
            FrameLoop.Run(0.5f, Frame);
            broly.attackingPlayer = false;
            broly.SendChargeSlam(go.transform.position);
            broly.MuteSteps(false);
            FrameLoop.Run(2.5f, Frame);
            Debug.Log("[Game] BrolyAI gives up the chase");
            enemy.currentBehaviourStateIndex = 0;
            FrameLoop.Run(0.5f, Frame);

            // The sent messages are counted per name, target client and delivery, in the order
            // each group first appears in Sent.
            foreach (var sent in network.CustomMessagingManager.Sent.GroupBy(m => (m.Name, m.ClientId, m.Delivery)))
            {
                Debug.Log("[Game] Host sent " + sent.Count() + " x " + sent.Key.Name + " to client " + sent.Key.ClientId + " (" + sent.Key.Delivery + ")");
            }
            UnityEngine.Object.Destroy(go);
            // Destroy takes effect at the end of a frame, so one more step is run before the round
            // is called over.
            FrameLoop.Step(Frame);
            Debug.Log("[Game] BrolyAI destroyed; round over");
        }
    }
}
