/*
 * Plays a "StartGrab" trigger on a replacement Animator whenever the wrapped enemy starts
 * attacking, and reports whether a grab is under way. Configure must run first. It stores the
 * enemy and animator, looks up a bool field "attackingPlayer" on the enemy's runtime type by
 * reflection, and checks that the animator has a StartGrab trigger. Update polls that field each
 * frame and calls TriggerGrab when the field turns from false to true. Outside code can also call
 * TriggerGrab; it limits how often it fires and opens a hold window that IsGrabbing reports.
 */
using System;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace ZBrolyReskin
{
    public class ZBrolyGrabSync2 : MonoBehaviour
    {
        private Component originalEnemy;
        private Animator brolyAnimator;

        /// <summary>
        /// The reflected "attackingPlayer" field. It is null when the field is absent, is not a
        /// bool, or failed to read, and Update does no polling while it is null.
        /// </summary>
        private FieldInfo attackingField;

        private bool configured;
        private bool hasGrabTrigger;
        private bool wasAttacking;

        /// <summary>
        /// Starts at -100 so the first trigger is never held back by the 0.35 s cooldown, even at
        /// Time.time 0.
        /// </summary>
        private float lastGrabTriggerTime = -100f;

        /// <summary>
        /// IsGrabbing stays true until this time; a trigger at t sets it to t + 1.25.
        /// </summary>
        private float grabHoldUntil = -100f;

        public bool IsGrabbing
        {
            get
            {
                // True while the attacking flag was last seen set, or for 1.25 s after the last
                // trigger, so a grab reads as active for that long even if the flag clears sooner.
                return
                    wasAttacking
                    ||
                    Time.time < grabHoldUntil;
            }
        }

        public void Configure(
            Component enemy,
            Animator animator
        )
        {
            originalEnemy = enemy;
            brolyAnimator = animator;

            // The references are stored before this check, but configured stays false, so
            // TriggerGrab and Update do nothing.
            if (enemy == null ||
                animator == null)
            {
                Debug.LogError(
                    "[Z Broly Reskin] "
                    + "GrabSync missing references!"
                );

                return;
            }

            attackingField =
                AccessTools.Field(
                    enemy.GetType(),
                    "attackingPlayer"
                );

            // A non-bool field would throw on the (bool) cast in Update, so it is dropped here and
            // polling never starts.
            if (attackingField != null &&
                attackingField.FieldType != typeof(bool))
            {
                attackingField = null;
            }

            foreach (
                AnimatorControllerParameter param in
                animator.parameters
            )
            {
                if (
                    param.name == "StartGrab"
                    &&
                    param.type ==
                    AnimatorControllerParameterType.Trigger
                )
                {
                    hasGrabTrigger = true;
                    break;
                }
            }

            Debug.Log(
                "[Z Broly Reskin] "
                + "Grab trigger found: "
                + hasGrabTrigger
            );

            configured = true;
        }

        public void TriggerGrab(
            string source
        )
        {
            if (!configured ||
                brolyAnimator == null)
                return;

            if (!hasGrabTrigger)
                return;

            // Cooldown example: a trigger at t=10.0 and a call at 10.2 gives 0.2 < 0.35, so the
            // call is ignored; a call at 10.4 goes through. The RPC path and the flag path
            // reaching here for the same attack therefore fire only once.
            if (Time.time -
                lastGrabTriggerTime <
                0.35f)
            {
                return;
            }

            lastGrabTriggerTime =
                Time.time;

            grabHoldUntil =
                Time.time + 1.25f;

            brolyAnimator.SetBool(
                "IsWalking",
                false
            );

            // Resetting and then setting leaves exactly one StartGrab pending, whatever state the
            // trigger was in before.
            brolyAnimator.ResetTrigger(
                "StartGrab"
            );

            brolyAnimator.SetTrigger(
                "StartGrab"
            );

            Debug.Log(
                "[Z Broly Reskin] "
                + "GRAB TRIGGERED: "
                + source
            );
        }

        private void Update()
        {
            if (!configured ||
                originalEnemy == null ||
                attackingField == null)
            {
                return;
            }

            // If GetValue or the cast throws, the warning is logged once and the field is cleared,
            // so later frames skip polling instead of warning every frame.
            try
            {
                bool isAttacking =
                    (bool)attackingField
                    .GetValue(
                        originalEnemy
                    );

                // Edge detection: only a false-to-true change fires, so a flag that stays true
                // triggers once per attack.
                if (isAttacking &&
                    !wasAttacking)
                {
                    TriggerGrab(
                        "attackingPlayer flag"
                    );
                }

                wasAttacking =
                    isAttacking;
            }
            catch (Exception ex)
            {
                Debug.LogWarning(
                    "[Z Broly Reskin] "
                    + "Grab flag error: "
                    + ex.Message
                );

                attackingField = null;
            }
        }
    }
}
