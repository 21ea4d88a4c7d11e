/*
 * Hides the original model's renderers under enemyRoot, matching GameObjects named Broly, Ass_L or
 * Ass_R without regard to case and skipping anything under zBrolyRoot. HideNow adds matches to a
 * list and disables them. LateUpdate disables every listed renderer again each frame if something
 * has re-enabled it, and rescans once per second to catch renderers created later.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace ZBrolyReskin
{
    public class ZBrolyHideOriginalVisuals : MonoBehaviour
    {
        public Transform enemyRoot;
        public Transform zBrolyRoot;

        private readonly List<Renderer> hiddenRenderers = new List<Renderer>();
        private float nextScanTime = 0f;

        public void HideNow()
        {
            if (enemyRoot == null)
                return;

            // Passing true includes renderers on inactive objects, so they are already hidden when
            // they become active.
            Renderer[] renderers = enemyRoot.GetComponentsInChildren<Renderer>(true);

            foreach (Renderer renderer in renderers)
            {
                if (renderer == null)
                    continue;

                // Keeps the replacement model visible when it is parented under the enemy.
                if (zBrolyRoot != null && renderer.transform.IsChildOf(zBrolyRoot))
                    continue;

                string rendererName = renderer.gameObject.name;

                bool isOriginalBody = string.Equals(
                    rendererName,
                    "Broly",
                    StringComparison.OrdinalIgnoreCase
                );

                bool isOriginalAssLeft = string.Equals(
                    rendererName,
                    "Ass_L",
                    StringComparison.OrdinalIgnoreCase
                );

                bool isOriginalAssRight = string.Equals(
                    rendererName,
                    "Ass_R",
                    StringComparison.OrdinalIgnoreCase
                );

                if (!isOriginalBody && !isOriginalAssLeft && !isOriginalAssRight)
                {
                    continue;
                }

                // The list only grows; the Contains check prevents duplicate entries and repeated
                // log lines across rescans.
                if (!hiddenRenderers.Contains(renderer))
                {
                    hiddenRenderers.Add(renderer);
                    Debug.Log($"[Z Broly Reskin] Hiding BC renderer: {rendererName}");
                }

                renderer.enabled = false;
            }
        }

        private void LateUpdate()
        {
            if (enemyRoot == null)
            {
                // Once the enemy is destroyed, the component disables itself and stops scanning.
                enabled = false;
                return;
            }

            // Destroyed renderers stay in the list but compare equal to null, so they are skipped.
            foreach (Renderer renderer in hiddenRenderers)
            {
                if (renderer != null && renderer.enabled)
                {
                    renderer.enabled = false;
                }
            }

            if (Time.time >= nextScanTime)
            {
                nextScanTime = Time.time + 1.0f;
                HideNow();
            }
        }
    }
}
