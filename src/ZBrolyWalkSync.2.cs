/*
 * Drives a replacement Animator's IsWalking bool and playback speed from the horizontal motion of
 * an enemy transform. The caller sets enemyRoot, brolyAnimator and grabSync before Start; Start
 * disables the component if the animator has no IsWalking bool. Each LateUpdate estimates
 * horizontal speed from the position change since the last frame. Walking stays true until 0.2 s
 * after the speed last exceeded 0.12, and a grab forces it off. The resulting state picks one of
 * three playback speeds, and the component logs state changes plus a movement sample every 3 s.
 */
using UnityEngine;

namespace ZBrolyReskin
{
    public class ZBrolyWalkSync2 : MonoBehaviour
    {
        public Transform enemyRoot;
        public Animator brolyAnimator;
        public ZBrolyGrabSync grabSync;

        private const float WALK_SPEED = 0.90f;
        private const float IDLE_SPEED = 1.00f;

        private const float GRAB_SPEED =
            1.1111112f;

        /// <summary>
        /// Horizontal speed in world units per second; only frames above this count as movement.
        /// </summary>
        private const float MOVE_THRESHOLD =
            0.12f;

        /// <summary>
        /// Walking holds for this long after the last fast frame, so a single slow frame does not
        /// flip the animation to idle.
        /// </summary>
        private const float STOP_DELAY =
            0.20f;

        private Vector3 lastPosition;

        /// <summary>
        /// -100 keeps walking false until movement is first seen.
        /// </summary>
        private float lastMovementTime =
            -100f;

        private float nextDiagnosticTime;
        /// <summary>
        /// -1 matches none of the three speeds, so the first frame always logs its speed.
        /// </summary>
        private float lastAppliedSpeed = -1f;

        private bool initialized;

        private bool wasWalking;

        private bool hasWalkParameter;

        private void Start()
        {
            if (enemyRoot == null ||
                brolyAnimator == null)
            {
                Debug.LogError(
                    "[Z Broly Reskin] "
                    + "WalkSync missing references!"
                );

                enabled = false;
                return;
            }

            foreach (
                AnimatorControllerParameter p in
                brolyAnimator.parameters
            )
            {
                if (p.name == "IsWalking" &&
                    p.type ==
                    AnimatorControllerParameterType.Bool)
                {
                    hasWalkParameter = true;
                    break;
                }
            }

            if (!hasWalkParameter)
            {
                Debug.LogError(
                    "[Z Broly Reskin] "
                    + "IsWalking BOOL missing!"
                );

                enabled = false;
                return;
            }

            lastPosition =
                enemyRoot.position;

            lastMovementTime =
                -100f;

            brolyAnimator.SetBool(
                "IsWalking",
                false
            );

            brolyAnimator.speed =
                IDLE_SPEED;

            initialized = true;

            Debug.Log(
                "[Z Broly Reskin] "
                + "WalkSync initialized!"
            );

            Debug.Log(
                "[Z Broly Reskin] "
                + "Walk speed: "
                + WALK_SPEED
            );

            Debug.Log(
                "[Z Broly Reskin] "
                + "Grab speed multiplier: "
                + GRAB_SPEED.ToString("F3")
            );
        }

        private void LateUpdate()
        {
            if (!initialized ||
                enemyRoot == null ||
                brolyAnimator == null)
            {
                return;
            }

            Vector3 current =
                enemyRoot.position;

            Vector3 delta =
                current - lastPosition;

            // Vertical motion is ignored, so falling or climbing alone does not count as walking.
            delta.y = 0f;

            // Time.deltaTime can be 0, for example with timeScale 0; the floor prevents division
            // by zero. Example: moving 0.01 units in 0.02 s gives 0.5, which is above 0.12, so the
            // frame counts as movement.
            float dt =
                Mathf.Max(
                    Time.deltaTime,
                    0.001f
                );

            float speed =
                delta.magnitude / dt;

            lastPosition =
                current;

            if (speed > MOVE_THRESHOLD)
            {
                lastMovementTime =
                    Time.time;
            }

            // Example: last movement at 5.00 and now 5.15 gives 0.15 < 0.2, so walking; at 5.25
            // the state turns idle.
            bool walking =
                Time.time -
                lastMovementTime <
                STOP_DELAY;

            bool grabPlaying = false;

            // Checks layer 0's current state and, during a transition, its destination state for
            // "Grab" (short or full path), so grab speed applies as soon as a transition toward
            // Grab begins.
            if (brolyAnimator.layerCount > 0)
            {
                AnimatorStateInfo state =
                    brolyAnimator
                    .GetCurrentAnimatorStateInfo(0);

                grabPlaying =
                    state.IsName("Grab")
                    || state.IsName(
                        "Base Layer.Grab");

                if (brolyAnimator.IsInTransition(0))
                {
                    AnimatorStateInfo next =
                        brolyAnimator
                        .GetNextAnimatorStateInfo(0);

                    if (next.IsName("Grab")
                        || next.IsName(
                            "Base Layer.Grab"))
                    {
                        grabPlaying = true;
                    }
                }
            }

            // grabSync may be null, in which case only the animator state decides.
            bool grabbing =
                grabPlaying
                ||
                (grabSync != null
                 && grabSync.IsGrabbing);

            if (grabbing)
            {
                walking = false;
            }

            brolyAnimator.SetBool(
                "IsWalking",
                walking
            );

            float targetSpeed;

            if (grabbing)
            {
                targetSpeed = GRAB_SPEED;
            }
            else if (walking)
            {
                targetSpeed = WALK_SPEED;
            }
            else
            {
                targetSpeed = IDLE_SPEED;
            }

            // The speed is applied every frame; lastAppliedSpeed only controls the log below.
            brolyAnimator.speed =
                targetSpeed;

            if (Mathf.Abs(
                        targetSpeed
                        - lastAppliedSpeed
                    )
                > 0.001f)
            {
                lastAppliedSpeed =
                    targetSpeed;

                Debug.Log(
                    "[Z Broly Reskin] "
                    + "Playback speed: "
                    + targetSpeed.ToString("F3")
                    + " | "
                    + (
                        grabbing
                        ? "GRAB"
                        : (
                            walking
                            ? "WALK"
                            : "IDLE"
                        )
                      )
                );
            }

            // Logs each walk/idle change with the measured speed that caused it.
            if (walking != wasWalking)
            {
                Debug.Log(
                    "[Z Broly Reskin] "
                    + "Animation changed: "
                    + (walking
                        ? "WALK"
                        : "IDLE")
                    + " | BC speed: "
                    + speed.ToString("F2")
                );

                wasWalking =
                    walking;
            }

            // nextDiagnosticTime starts at 0, so the first frame logs a sample and later samples
            // come every 3 s.
            if (Time.time >=
                nextDiagnosticTime)
            {
                nextDiagnosticTime =
                    Time.time + 3f;

                Debug.Log(
                    "[Z Broly Reskin] "
                    + "Movement sample: "
                    + speed.ToString("F2")
                    + " | Walking: "
                    + walking
                    + " | Grabbing: "
                    + grabbing
                );
            }
        }
    }
}
