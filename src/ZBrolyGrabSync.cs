/*
 * Fires a StartGrab trigger on a replacement animator when the original enemy begins an attack.
 * Configure must run first: it caches the enemy's bool attackingPlayer field by reflection and
 * checks that the animator has a StartGrab trigger. Update polls that field and calls TriggerGrab
 * on each false-to-true edge, and TriggerGrab can also be called directly. IsGrabbing is true
 * while the flag is set and for 1.25 s after each trigger, which ZBrolyWalkSync reads to suppress
 * walking.
 */
using System;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace ZBrolyReskin
{
    public class ZBrolyGrabSync : MonoBehaviour
    {
        private Component originalEnemy;
        private Animator brolyAnimator;

        private FieldInfo attackingField;

        private bool configured;
        private bool hasGrabTrigger;
        private bool wasAttacking;

        /// <summary>
        /// Both times start far in the past, so the first trigger passes the debounce and
        /// IsGrabbing starts false.
        /// </summary>
        private float lastGrabTriggerTime = -100f;
        private float grabHoldUntil = -100f;

        public bool IsGrabbing
        {
            get { return wasAttacking || Time.time < grabHoldUntil; }
        }

        public void Configure(Component enemy, Animator animator)
        {
            originalEnemy = enemy;
            brolyAnimator = animator;

            if (enemy == null || animator == null)
            {
                Debug.LogError("[Z Broly Reskin] GrabSync missing references!");
                return;
            }

            // The field is looked up by name on the enemy's runtime type. If it is missing or not
            // a bool, Update polls nothing, and grabs come only from direct TriggerGrab calls.
            attackingField = AccessTools.Field(enemy.GetType(), "attackingPlayer");

            if (attackingField != null && attackingField.FieldType != typeof(bool))
            {
                attackingField = null;
            }

            foreach (AnimatorControllerParameter parameter in animator.parameters)
            {
                if (parameter.name == "StartGrab" &&
                    parameter.type == AnimatorControllerParameterType.Trigger)
                {
                    hasGrabTrigger = true;
                    break;
                }
            }

            Debug.Log($"[Z Broly Reskin] Grab trigger found: {hasGrabTrigger}");
            configured = true;
        }

        public void TriggerGrab(string source)
        {
            if (!configured || brolyAnimator == null || !hasGrabTrigger)
                return;

            // A call within 0.35 s of the last trigger is ignored; a trigger at 10.0 blocks
            // further calls until 10.35.
            if (Time.time - lastGrabTriggerTime < 0.35f)
                return;

            lastGrabTriggerTime = Time.time;
            // IsGrabbing stays true until this time, even if the attacking flag clears sooner.
            grabHoldUntil = Time.time + 1.25f;

            // IsWalking is cleared here as well as by ZBrolyWalkSync, which forces it false while
            // IsGrabbing holds.
            brolyAnimator.SetBool("IsWalking", false);
            brolyAnimator.ResetTrigger("StartGrab");
            brolyAnimator.SetTrigger("StartGrab");

            Debug.Log($"[Z Broly Reskin] GRAB TRIGGERED: {source}");
        }

        private void Update()
        {
            if (!configured || originalEnemy == null)
                return;

            if (attackingField == null)
                return;

            try
            {
                bool attackingNow = (bool)attackingField.GetValue(originalEnemy);

                // Only the rising edge fires, so a flag that stays true triggers one grab.
                if (attackingNow && !wasAttacking)
                    TriggerGrab("attackingPlayer flag");

                wasAttacking = attackingNow;
            }
            catch (Exception e)
            {
                Debug.LogWarning($"[Z Broly Reskin] Grab flag error: {e.Message}");
                // Clearing the field stops polling after the first read error.
                attackingField = null;
            }
        }
    }
}
