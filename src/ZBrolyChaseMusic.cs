/*
 * Replaces the clip on an enemy's "CreatureVoice" AudioSource with an MP3 loaded from a local
 * file, and puts the earlier clip back when this component is destroyed. Initialize must supply
 * the enemy root and file path before Unity starts the Start coroutine. Start finds the source,
 * loads the file through UnityWebRequest, swaps the clip, and resumes playback if the source was
 * playing. A missing root, source or file, or a failed load, leaves the existing clip in place.
 * OnDestroy restores the saved clip only while the source still holds the replacement.
 */
using System;
using System.IO;
using System.Collections;
using UnityEngine;
using UnityEngine.Networking;

namespace ZBrolyReskin
{
    public class ZBrolyChaseMusic : MonoBehaviour
    {
        private Transform enemyRoot;
        private string audioFilePath;

        private AudioSource chaseSource;
        private AudioClip originalClip;
        private AudioClip replacementClip;

        /// <summary>
        /// Must run before Start, so in the same frame the component is added; with a null enemy,
        /// Start exits and changes nothing.
        /// </summary>
        public void Initialize(Transform enemy, string path)
        {
            enemyRoot = enemy;
            audioFilePath = path;
        }

        private IEnumerator Start()
        {
            if (enemyRoot == null)
            {
                yield break;
            }

            chaseSource = FindChaseSource(enemyRoot);

            if (chaseSource == null)
            {
                Debug.LogWarning("[Z Broly Reskin] CreatureVoice not found. Keeping Tuca Donka.");
                yield break;
            }

            if (!File.Exists(audioFilePath))
            {
                Debug.Log("[Z Broly Reskin] No custom MP3. Keeping Tuca Donka.");
                yield break;
            }

            // Saved before loading so OnDestroy can restore it; if the load fails it stays set,
            // but OnDestroy then does nothing because the source never received the replacement.
            originalClip = chaseSource.clip;

            // UnityWebRequest takes a URL, so the local path is turned into a file URI.
            string url = new Uri(audioFilePath).AbsoluteUri;

            Debug.Log("[Z Broly Reskin] Loading custom chase music...");

            using (UnityWebRequest request = UnityWebRequestMultimedia.GetAudioClip(url, AudioType.MPEG))
            {
                yield return request.SendWebRequest();

                if (request.result != UnityWebRequest.Result.Success)
                {
                    Debug.LogError("[Z Broly Reskin] Could not load MP3: " + request.error);
                    yield break;
                }

                replacementClip = DownloadHandlerAudioClip.GetContent(request);

                if (replacementClip == null)
                {
                    Debug.LogError("[Z Broly Reskin] MP3 AudioClip null. Keeping Tuca Donka.");
                    yield break;
                }

                replacementClip.name = "ZBroly_CustomChaseMusic";
            }

            // The enemy can be destroyed while the request is pending, and Unity's null check then
            // reports the source as null.
            if (chaseSource == null)
            {
                yield break;
            }

            // Stopping, swapping and replaying starts the new clip from its beginning, and a
            // source that was silent stays silent.
            bool wasPlaying = chaseSource.isPlaying;

            if (wasPlaying)
            {
                chaseSource.Stop();
            }

            chaseSource.clip = replacementClip;

            if (wasPlaying)
            {
                chaseSource.Play();
            }

            Debug.Log(
                "[Z Broly Reskin] CUSTOM CHASE MUSIC LOADED! | Muted: "
                + chaseSource.mute
                + " | Loop: "
                + chaseSource.loop
            );
        }

        /// <summary>
        /// Searches every child AudioSource, inactive ones included, and returns the first named
        /// "CreatureVoice" that has no direct child named "ZBrolyVisual"; returns null if none
        /// match.
        /// </summary>
        private static AudioSource FindChaseSource(Transform enemyRoot)
        {
            AudioSource[] sources = enemyRoot.GetComponentsInChildren<AudioSource>(true);

            foreach (AudioSource src in sources)
            {
                if (src == null)
                {
                    continue;
                }

                if (src.gameObject.name != "CreatureVoice")
                {
                    continue;
                }

                // Do not touch the shared visual prefab's CreatureVoice.
                if (src.transform.Find("ZBrolyVisual") != null)
                {
                    continue;
                }

                return src;
            }

            return null;
        }

        /// <summary>
        /// Restores only when the source still holds the replacement clip, so a clip that other
        /// code set in the meantime is left alone.
        /// </summary>
        private void OnDestroy()
        {
            if (chaseSource != null &&
                originalClip != null &&
                chaseSource.clip == replacementClip)
            {
                bool wasPlaying = chaseSource.isPlaying;

                if (wasPlaying)
                {
                    chaseSource.Stop();
                }

                chaseSource.clip = originalClip;

                if (wasPlaying)
                {
                    chaseSource.Play();
                }
            }
        }
    }
}
