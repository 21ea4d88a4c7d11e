/*
 * Keeps certain renderers under an enemy hierarchy switched off while leaving a chosen replacement
 * subtree visible. HideNow scans every renderer under enemyRoot, including inactive ones, and
 * skips those under zBrolyRoot. It disables and records those whose GameObject is named Broly,
 * Ass_L or Ass_R, ignoring case. LateUpdate disables each recorded renderer again every frame and
 * rescans once a second, which catches renderers that appear later. The caller sets both roots
 * before use.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace ZBrolyReskin
{
    public class ZBrolyHideOriginalVisuals2 :
        MonoBehaviour
    {
        public Transform enemyRoot;
        public Transform zBrolyRoot;

        /// <summary>
        /// Each renderer is added once, because of the Contains check, and entries are never
        /// removed. Destroyed renderers compare equal to null and are skipped.
        /// </summary>
        private readonly List<Renderer>
            hiddenRenderers =
                new List<Renderer>();

        private float nextScanTime;

        public void HideNow()
        {
            if (enemyRoot == null)
                return;

            Renderer[] renderers =
                enemyRoot.GetComponentsInChildren<
                    Renderer>(true);

            foreach (Renderer r in renderers)
            {
                if (r == null)
                    continue;

                // The replacement's own renderers are never hidden, even if their names match.
                if (zBrolyRoot != null &&
                    r.transform.IsChildOf(
                        zBrolyRoot))
                {
                    continue;
                }

                string name =
                    r.gameObject.name;

                bool isBCBody =
                    string.Equals(
                        name,
                        "Broly",
                        StringComparison
                        .OrdinalIgnoreCase
                    )
                    ||
                    string.Equals(
                        name,
                        "Ass_L",
                        StringComparison
                        .OrdinalIgnoreCase
                    )
                    ||
                    string.Equals(
                        name,
                        "Ass_R",
                        StringComparison
                        .OrdinalIgnoreCase
                    );

                if (!isBCBody)
                    continue;

                if (!hiddenRenderers
                        .Contains(r))
                {
                    hiddenRenderers.Add(r);

                    Debug.Log(
                        "[Z Broly Reskin] "
                        + "Hiding BC renderer: "
                        + name
                    );
                }

                r.enabled = false;
            }
        }

        private void LateUpdate()
        {
            // Once the enemy is destroyed, the component disables itself and all per-frame work
            // stops.
            if (enemyRoot == null)
            {
                enabled = false;
                return;
            }

            // Anything that turned a recorded renderer back on since the last frame is undone
            // here.
            foreach (
                Renderer r in hiddenRenderers
            )
            {
                if (r != null &&
                    r.enabled)
                {
                    r.enabled = false;
                }
            }

            // nextScanTime starts at 0, so the first LateUpdate scans and later scans follow one
            // second apart.
            if (Time.time >= nextScanTime)
            {
                nextScanTime =
                    Time.time + 1f;

                HideNow();
            }
        }
    }
}
