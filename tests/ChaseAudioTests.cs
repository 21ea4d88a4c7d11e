/*
 * Checks the chase audio on creatureVoice. An MP3 file at Game.MusicPath replaces the game's
 * TucaDonka clip until the visual model is destroyed. The voice is unmuted and playing in
 * behaviour state 1, and muted in states 0 and 2, when dead, or when in a special animation.
 */
using System.IO;
using CustomEnnemies;
using UnityEngine;
using Xunit;

namespace ZBrolyReskin.Tests
{
    public class ChaseAudioTests
    {
        /// <summary>
        /// Writes the given bytes as the music file, or leaves none for null, then spawns and runs
        /// 0.1 s, after which the tests expect the load message. The finally removes the file even
        /// when spawning throws, so no later test finds it.
        /// </summary>
        private static BrolyAI SpawnWithMusicFile(byte[] content)
        {
            Game.Host();
            if (File.Exists(Game.MusicPath)) File.Delete(Game.MusicPath);
            if (content != null)
            {
                Directory.CreateDirectory(Path.GetDirectoryName(Game.MusicPath));
                File.WriteAllBytes(Game.MusicPath, content);
            }
            try
            {
                BrolyAI enemy = Game.Spawn();
                Game.Run(0.1f);
                return enemy;
            }
            finally
            {
                if (File.Exists(Game.MusicPath)) File.Delete(Game.MusicPath);
            }
        }

        [Fact]
        public void CustomMp3ReplacesTheChaseClipUntilTheModelGoes()
        {
            // Ten bytes starting with an ID3 tag header are enough for the file to count as an MP3
            // here; state 1 then starts the chase.
            BrolyAI enemy = SpawnWithMusicFile(new byte[] { (byte)'I', (byte)'D', (byte)'3', 4, 0, 0, 0, 0, 0, 0 });
            enemy.currentBehaviourStateIndex = 1;
            Game.Run(0.1f);

            Assert.Equal(1, Game.Count("CUSTOM CHASE MUSIC LOADED!"));
            Assert.Equal("ZBroly_CustomChaseMusic", enemy.creatureVoice.clip.name);
            Assert.True(enemy.creatureVoice.isPlaying);

            // Destroying the model and stepping once drops the custom clip and goes back to
            // TucaDonka, still playing.
            Object.Destroy(Game.Visual(enemy).gameObject);
            FrameLoop.Step(Game.Frame);
            Assert.Null(Game.Visual(enemy));
            Assert.Equal("TucaDonka", enemy.creatureVoice.clip.name);
            Assert.True(enemy.creatureVoice.isPlaying);
        }

        [Theory]
        [InlineData(null, "No custom MP3. Keeping Tuca Donka.")]
        [InlineData(new byte[] { (byte)'R', (byte)'I', (byte)'F', (byte)'F', 0, 0 }, "Could not load MP3: ")]
        public void NoFileOrNoMp3KeepsTheGamesClip(byte[] content, string message)
        {
            BrolyAI enemy = SpawnWithMusicFile(content);

            Assert.Equal(1, Game.Count(message));
            Assert.Equal("TucaDonka", enemy.creatureVoice.clip.name);
        }

        [Fact]
        public void VoicePlaysUnmutedOnlyWhileChasing()
        {
            Game.Host();
            BrolyAI enemy = Game.Spawn();
            Game.Run(0.1f);
            Assert.True(enemy.creatureVoice.mute);
            Assert.False(enemy.creatureVoice.isPlaying);

            enemy.currentBehaviourStateIndex = 1;
            FrameLoop.Step(Game.Frame);
            Assert.False(enemy.creatureVoice.mute);
            Assert.True(enemy.creatureVoice.isPlaying);

            enemy.currentBehaviourStateIndex = 2;
            FrameLoop.Step(Game.Frame);
            Assert.True(enemy.creatureVoice.mute);
        }

        [Theory]
        [InlineData(true, false)]
        [InlineData(false, true)]
        public void DeathOrSpecialAnimationMutesTheChase(bool dead, bool specialAnimation)
        {
            Game.Host();
            BrolyAI enemy = Game.Spawn();
            enemy.currentBehaviourStateIndex = 1;
            Game.Run(0.1f);

            enemy.isEnemyDead = dead;
            enemy.inSpecialAnimation = specialAnimation;
            FrameLoop.Step(Game.Frame);
            Assert.True(enemy.creatureVoice.mute);
        }
    }
}
