/*
 * Checks what spawning a BrolyAI on a host produces: one visual child turned half a turn, carrying
 * the grab, walk, hide, chase music and chase audio components. It also checks that a second Start
 * call makes no second visual, that the face and body get different HDRP materials, and that the
 * original renderers are disabled and kept that way.
 */
using System.Linq;
using CustomEnnemies;
using UnityEngine;
using Xunit;

namespace ZBrolyReskin.Tests
{
    public class ReskinTests
    {
        [Fact]
        public void SpawnedBrolyGetsTheTurnedVisualWithItsSyncComponents()
        {
            Game.Host();
            BrolyAI enemy = Game.Spawn();

            Transform visual = Game.Visual(enemy);
            Assert.NotNull(visual);
            // The new model is rotated 180 degrees about Y to face the same way as the original
            // enemy.
            Assert.True(visual.localRotation == Quaternion.Euler(0f, 180f, 0f));
            Assert.NotNull(visual.GetComponent<ZBrolyGrabSync>());
            Assert.NotNull(visual.GetComponent<ZBrolyWalkSync>());
            Assert.NotNull(visual.GetComponent<ZBrolyHideOriginalVisuals>());
            Assert.NotNull(visual.GetComponent<ZBrolyChaseMusic>());
            Assert.NotNull(visual.GetComponent<ZBrolyChaseAudioSync>());
            Assert.Equal(1, Game.Count("Z Broly ready!"));
        }

        [Fact]
        public void BothStartHooksFireButOneVisualIsMade()
        {
            Game.Host();
            BrolyAI enemy = Game.Spawn();
            // Calling Start again simulates both start hooks firing; the base log appears twice
            // but only one visual is made.
            enemy.Start();

            Assert.Equal(2, Game.Count("BASE START REACHED"));
            // Inactive children are counted too, so a hidden second copy would fail the check.
            Assert.Single(enemy.GetComponentsInChildren<ZBrolyGrabSync>(true));
            Assert.Equal(1, Game.Count("Z Broly ready!"));
        }

        [Fact]
        public void FaceGetsUnlitCutoutAndBodyGetsLit()
        {
            Game.Host();
            BrolyAI enemy = Game.Spawn();

            // Single also requires each renderer to have exactly one material.
            Material body = Game.Visual(enemy).Find("Body").GetComponent<SkinnedMeshRenderer>().sharedMaterials.Single();
            Assert.Equal("HDRP/Lit", body.shader.name);
            Assert.Equal("ZBroly_Lit_ZBroly_Body", body.name);
            Assert.False(body.IsKeywordEnabled("_ALPHATEST_ON"));
            Assert.Equal(0.2f, body.GetFloat("_Smoothness"));

            Material face = Game.Visual(enemy).Find("41_mesh15.003").GetComponent<SkinnedMeshRenderer>().sharedMaterials.Single();
            Assert.Equal("HDRP/Unlit", face.shader.name);
            Assert.True(face.IsKeywordEnabled("_ALPHATEST_ON"));
            // The face uses an unlit alpha-tested material with cutoff 0.5, a fully opaque unlit
            // colour and render queue 2450.
            Assert.Equal(2450, face.renderQueue);
            Assert.Equal(1f, face.GetFloat("_AlphaCutoffEnable"));
            Assert.Equal(0.5f, face.GetFloat("_AlphaCutoff"));
            Assert.Equal(1f, face.GetColor("_UnlitColor").a);
        }

        [Fact]
        public void OriginalBodyStaysHiddenAndTheNewModelShows()
        {
            Game.Host();
            BrolyAI enemy = Game.Spawn();
            Renderer broly = enemy.transform.Find("Broly").GetComponent<Renderer>();

            // All three original renderers are disabled, while every renderer in the new visual,
            // inactive ones included, stays enabled.
            Assert.All(new[] { "Broly", "Ass_L", "Ass_R" }, name => Assert.False(enemy.transform.Find(name).GetComponent<Renderer>().enabled));
            Assert.All(Game.Visual(enemy).GetComponentsInChildren<Renderer>(true), renderer => Assert.True(renderer.enabled));

            broly.enabled = true;
            // The lowercase ass_r child is added after spawn, so the test expects name matching to
            // ignore case.
            GameObject later = new GameObject("ass_r");
            later.AddComponent<SkinnedMeshRenderer>();
            later.transform.SetParent(enemy.transform, false);
            // After 1.1 seconds the hiding has run again, turning off both the re-enabled body and
            // the child added later.
            Game.Run(1.1f);

            Assert.False(broly.enabled);
            Assert.False(later.GetComponent<Renderer>().enabled);
        }
    }
}
