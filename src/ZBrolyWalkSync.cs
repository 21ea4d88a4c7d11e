/*
 * Drives a replacement Animator's IsWalking bool and playback speed from how fast enemyRoot moves
 * horizontally. Start checks the references and the IsWalking bool parameter, and disables the
 * component if either is missing. Each LateUpdate measures horizontal speed from the position
 * change since the last frame and keeps walking on for a short delay after movement stops. It
 * forces walking off whenever the animator is in or entering a Grab state, or the optional
 * ZBrolyGrabSync reports a grab. It then picks a playback speed, logs any change, and logs a
 * movement sample every three seconds.
 */
using UnityEngine;

namespace ZBrolyReskin
{
    public class ZBrolyWalkSync : MonoBehaviour
    {
        public Transform enemyRoot;
        public Animator brolyAnimator;
        public ZBrolyGrabSync grabSync;

        private const float WALK_SPEED = 0.90f;
        private const float IDLE_SPEED = 1.00f;
        /// <summary>
        /// 1 / 0.90 is about 1.111, so grabs play roughly 11% faster than idle.
        /// </summary>
        private const float GRAB_SPEED = 1.00f / WALK_SPEED;

        /// <summary>
        /// Horizontal speed, in units per second, above which the enemy counts as moving.
        /// </summary>
        private const float MOVE_THRESHOLD = 0.12f;
        /// <summary>
        /// Walking stays on for 0.2 s after the last moving frame, which bridges brief stops.
        /// </summary>
        private const float STOP_DELAY = 0.20f;

        private Vector3 lastPosition;
        private float lastMovementTime = -100f;
        private float nextDiagnosticTime = 0f;
        private float lastAppliedSpeed = -1f;

        private bool initialized = false;
        private bool wasWalking = false;
        private bool hasWalkParameter = false;

        private void Start()
        {
            if (enemyRoot == null || brolyAnimator == null)
            {
                Debug.LogError("[Z Broly Reskin] WalkSync missing references!");
                enabled = false;
                return;
            }

            foreach (AnimatorControllerParameter parameter in brolyAnimator.parameters)
            {
                if (parameter.name == "IsWalking" &&
                    parameter.type == AnimatorControllerParameterType.Bool)
                {
                    hasWalkParameter = true;
                    break;
                }
            }

            if (!hasWalkParameter)
            {
                Debug.LogError("[Z Broly Reskin] IsWalking BOOL missing!");
                enabled = false;
                return;
            }

            lastPosition = enemyRoot.position;
            // Keeps moving false until real movement is seen.
            lastMovementTime = -100f;

            brolyAnimator.SetBool("IsWalking", false);
            brolyAnimator.speed = IDLE_SPEED;

            initialized = true;

            Debug.Log("[Z Broly Reskin] WalkSync initialized!");
        }

        private void LateUpdate()
        {
            if (!initialized || enemyRoot == null || brolyAnimator == null)
                return;

            Vector3 currentPosition = enemyRoot.position;

            Vector3 delta = currentPosition - lastPosition;
            // Vertical motion is dropped so that rising or falling does not count as walking.
            delta.y = 0f;

            // The clamp avoids division by zero on a zero-length frame. On the first frame, the
            // position is compared with the one recorded in Start.
            float deltaTime = Mathf.Max(Time.deltaTime, 0.001f);
            // For example, 0.01 units in a 0.02 s frame gives 0.5 units/s, which is above the 0.12
            // threshold.
            float realMovement = delta.magnitude / deltaTime;

            lastPosition = currentPosition;

            if (realMovement > MOVE_THRESHOLD)
                lastMovementTime = Time.time;

            // With the last movement at 5.00, the enemy still counts as moving at 5.15 and is idle
            // from 5.20.
            bool moving = Time.time - lastMovementTime < STOP_DELAY;

            bool grabbingNow = false;

            if (brolyAnimator.layerCount > 0)
            {
                AnimatorStateInfo current = brolyAnimator.GetCurrentAnimatorStateInfo(0);

                // Both the short state name and the layer-qualified name are accepted.
                grabbingNow =
                    current.IsName("Grab") ||
                    current.IsName("Base Layer.Grab");

                // During a blend into Grab, the destination state also counts, so walking stops as
                // soon as the transition begins.
                if (brolyAnimator.IsInTransition(0))
                {
                    AnimatorStateInfo next = brolyAnimator.GetNextAnimatorStateInfo(0);

                    if (next.IsName("Grab") || next.IsName("Base Layer.Grab"))
                    {
                        grabbingNow = true;
                    }
                }
            }

            if (!grabbingNow && grabSync != null && grabSync.IsGrabbing)
            {
                grabbingNow = true;
            }

            // A grab overrides movement, so IsWalking stays false for the whole grab.
            if (grabbingNow)
                moving = false;

            brolyAnimator.SetBool("IsWalking", moving);

            float playbackSpeed;

            if (grabbingNow)
                playbackSpeed = GRAB_SPEED;
            else if (moving)
                playbackSpeed = WALK_SPEED;
            else
                playbackSpeed = IDLE_SPEED;

            brolyAnimator.speed = playbackSpeed;

            // Logs only when the speed changes by more than a rounding margin; the initial -1
            // forces a log on the first frame.
            if (Mathf.Abs(playbackSpeed - lastAppliedSpeed) > 0.001f)
            {
                lastAppliedSpeed = playbackSpeed;

                Debug.Log(
                    "[Z Broly Reskin] Playback speed: "
                    + $"{playbackSpeed:F3} | "
                    + $"{(grabbingNow ? "GRAB" : moving ? "WALK" : "IDLE")}"
                );
            }

            // Logs each switch between walk and idle together with the measured speed that caused
            // it.
            if (moving != wasWalking)
            {
                Debug.Log(
                    "[Z Broly Reskin] Animation changed: "
                    + $"{(moving ? "WALK" : "IDLE")} | "
                    + $"BC speed: {realMovement:F2}"
                );

                wasWalking = moving;
            }

            if (Time.time >= nextDiagnosticTime)
            {
                // Limits the movement sample to one log every three seconds.
                nextDiagnosticTime = Time.time + 3.0f;

                Debug.Log(
                    "[Z Broly Reskin] Movement sample: "
                    + $"{realMovement:F2} | "
                    + $"Walking: {moving} | "
                    + $"Grabbing: {grabbingNow}"
                );
            }
        }
    }
}
