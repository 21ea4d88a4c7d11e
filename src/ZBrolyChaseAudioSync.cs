/*
 * Keeps the enemy's chase voice audible only while the enemy is in behaviour state 1, alive and
 * not in a special animation, and mutes it otherwise. Initialize must receive the enemy component
 * before anything else works. Start then looks up the audio source, and LateUpdate retries that
 * lookup once per second until one is found. After that, each LateUpdate starts playback when
 * needed, sets the mute flag, and logs only when the state or the mute decision changes.
 */
using UnityEngine;

namespace ZBrolyReskin
{
    public class ZBrolyChaseAudioSync : MonoBehaviour
    {
        private EnemyAI enemyAI;
        private AudioSource chaseSource;
        private bool initialized = false;
        /// <summary>
        /// lastMuted is meaningful only once hasLastMuted is set; clearing hasLastMuted forces the
        /// next LateUpdate to log.
        /// </summary>
        private bool lastMuted = false;
        private bool hasLastMuted = false;
        /// <summary>
        /// Time.time after which a missing source may be searched for again.
        /// </summary>
        private float nextSourceSearch = 0f;

        public void Initialize(Component originalEnemy)
        {
            enemyAI = originalEnemy as EnemyAI;

            if (enemyAI == null)
            {
                Debug.LogError("[Z Broly Reskin] Audio sync could not find EnemyAI.");
                // A disabled component gets no Start or LateUpdate calls, so it stays inert.
                enabled = false;
                return;
            }

            initialized = true;

            Debug.Log("[Z Broly Reskin] Local chase audio sync initialized.");
        }

        private void Start()
        {
            // If Initialize has not run yet, the lookup is left to the retry in LateUpdate.
            if (!initialized || enemyAI == null)
                return;

            FindAudioSource();
        }

        private void FindAudioSource()
        {
            if (enemyAI == null)
                return;

            chaseSource = enemyAI.creatureVoice;

            if (chaseSource == null)
            {
                // Falls back to a direct child named CreatureVoice when the enemy's creatureVoice
                // field is unset.
                Transform audioTransform = enemyAI.transform.Find("CreatureVoice");

                if (audioTransform != null)
                {
                    chaseSource = audioTransform.GetComponent<AudioSource>();
                }
            }

            if (chaseSource != null)
            {
                Debug.Log("[Z Broly Reskin] AUDIO SYNC: CreatureVoice source found!");
                // Makes the next LateUpdate log the starting state for the newly found source.
                hasLastMuted = false;
            }
        }

        private void LateUpdate()
        {
            if (!initialized || enemyAI == null)
                return;

            if (chaseSource == null)
            {
                if (Time.time >= nextSourceSearch)
                {
                    // While the source is missing, FindAudioSource runs at most once per second.
                    nextSourceSearch = Time.time + 1f;
                    FindAudioSource();
                }

                return;
            }

            int currentState = enemyAI.currentBehaviourStateIndex;

            bool chasing =
                currentState == 1 &&
                !enemyAI.isEnemyDead &&
                !enemyAI.inSpecialAnimation;

            bool shouldMute = !chasing;

            // Playback starts only when a clip is assigned; a source that stops is restarted on
            // the next frame if chasing continues.
            if (chasing && chaseSource.clip != null && !chaseSource.isPlaying)
            {
                chaseSource.Play();
                Debug.Log("[Z Broly Reskin] AUDIO SYNC: Started local chase audio playback.");
            }

            if (chaseSource.mute != shouldMute)
            {
                chaseSource.mute = shouldMute;
            }

            // Logs on the first frame after a source is found and whenever the mute decision or
            // the state index changes, so a steady state adds no output.
            if (!hasLastMuted || lastMuted != shouldMute || lastState != currentState)
            {
                hasLastMuted = true;
                lastMuted = shouldMute;
                lastState = currentState;

                Debug.Log(
                    $"[Z Broly Reskin] AUDIO SYNC: State={currentState} | Muted={chaseSource.mute} | Playing={chaseSource.isPlaying} | IsDead={enemyAI.isEnemyDead} | SpecialAnimation={enemyAI.inSpecialAnimation}"
                );
            }
        }

        /// <summary>
        /// A value of -1 differs from any real state index on the first comparison.
        /// </summary>
        private int lastState = -1;
    }
}
