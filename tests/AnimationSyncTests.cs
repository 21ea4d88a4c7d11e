/*
 * Spawns a BrolyAI on a fresh host, moves its transform frame by frame, and checks the Animator's
 * IsWalking and StartGrab flags and speed that the enemy's ground motion and grab attacks produce.
 */
using CustomEnnemies;
using UnityEngine;
using Xunit;

namespace ZBrolyReskin.Tests
{
    public class AnimationSyncTests
    {
        /// <summary>
        /// Shifts the transform by one frame's share of velocity before each step, so the speed
        /// seen equals the velocity's length; the half-frame margin gives round(seconds / Frame)
        /// steps, which float drift in t could otherwise raise by one.
        /// </summary>
        private static void Move(BrolyAI enemy, Vector3 velocity, float seconds)
        {
            for (float t = 0f; t < seconds - Game.Frame / 2f; t += Game.Frame)
            {
                enemy.transform.position += velocity * Game.Frame;
                FrameLoop.Step(Game.Frame);
            }
        }

        [Fact]
        public void WalkingFollowsTheEnemysGroundSpeed()
        {
            Game.Host();
            BrolyAI enemy = Game.Spawn();
            Animator animator = Game.Animator(enemy);

            Move(enemy, new Vector3(3f, 0f, 0f), 0.5f);
            // At 3 units per second the animator runs at 0.9; after 0.5 s standing still the flag
            // clears and speed returns to 1.
            Assert.True(animator.GetBool("IsWalking"));
            Assert.Equal(0.9f, animator.speed);

            Game.Run(0.5f);
            Assert.False(animator.GetBool("IsWalking"));
            Assert.Equal(1f, animator.speed);
        }

        [Fact]
        public void WalkingHoldsForTwoTenthsOfASecondAfterMovementStops()
        {
            Game.Host();
            BrolyAI enemy = Game.Spawn();
            Animator animator = Game.Animator(enemy);

            Move(enemy, new Vector3(3f, 0f, 0f), 0.5f);
            Game.Run(0.15f);
            Assert.True(animator.GetBool("IsWalking"));
            Game.Run(0.1f);
            Assert.False(animator.GetBool("IsWalking"));
        }

        [Theory]
        [InlineData(0f, 3f, 0f)]
        [InlineData(0.06f, 0f, 0f)]
        public void VerticalOrSlowMovementIsNoWalk(float x, float y, float z)
        {
            Game.Host();
            BrolyAI enemy = Game.Spawn();

            Move(enemy, new Vector3(x, y, z), 0.5f);
            Assert.False(Game.Animator(enemy).GetBool("IsWalking"));
        }

        [Fact]
        public void AttackFiresOneGrabAndHoldsWalkingOff()
        {
            Game.Host();
            BrolyAI enemy = Game.Spawn();
            Animator animator = Game.Animator(enemy);

            enemy.AttackPlayerClientRpc();
            Move(enemy, new Vector3(3f, 0f, 0f), 0.5f);

            Assert.Equal(1, Game.Count("GRAB TRIGGERED"));
            Assert.Equal(1, Game.Count("GRAB TRIGGERED: AttackPlayerClientRpc"));
            Assert.True(animator.GetBool("StartGrab"));
            // Walking stays off though the enemy moves, and speed is 1 / 0.9, about 1.111,
            // compared to three decimals.
            Assert.False(animator.GetBool("IsWalking"));
            Assert.Equal(1f / 0.9f, animator.speed, 3);
        }

        [Fact]
        public void FlagEdgesWithin35HundredthsAreOneGrabAndTheHoldEndsAfter125Hundredths()
        {
            Game.Host();
            BrolyAI enemy = Game.Spawn();
            Animator animator = Game.Animator(enemy);

            enemy.attackingPlayer = true;
            FrameLoop.Step(Game.Frame);
            enemy.attackingPlayer = false;
            Game.Run(0.1f);
            enemy.attackingPlayer = true;
            FrameLoop.Step(Game.Frame);
            // The second rise comes about 0.1 s after the first, inside the 0.35 s window, and
            // adds no grab.
            Assert.Equal(1, Game.Count("GRAB TRIGGERED: attackingPlayer flag"));

            enemy.attackingPlayer = false;
            Game.Run(0.3f);
            enemy.attackingPlayer = true;
            FrameLoop.Step(Game.Frame);
            enemy.attackingPlayer = false;
            Assert.Equal(2, Game.Count("GRAB TRIGGERED: attackingPlayer flag"));

            Move(enemy, new Vector3(3f, 0f, 0f), 1.1f);
            // After 1.1 s the 1.25 s hold still blocks walking; 0.3 s later, at about 1.4 s, it
            // has ended.
            Assert.False(animator.GetBool("IsWalking"));
            Move(enemy, new Vector3(3f, 0f, 0f), 0.3f);
            Assert.True(animator.GetBool("IsWalking"));
        }
    }
}
