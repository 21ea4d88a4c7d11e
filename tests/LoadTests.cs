/*
 * Checks plugin start-up. Once through Game, it checks that the prefab loads and every Harmony
 * postfix is applied exactly once. In separate processes, it checks that a missing or broken asset
 * bundle, or a missing BrolyCulo assembly, is logged as an error and start-up goes no further.
 */
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using CustomEnnemies;
using HarmonyLib;
using Xunit;

namespace ZBrolyReskin.Tests
{
    public class LoadTests
    {
        [Fact]
        public void LoaderCreatesThePluginWhichLoadsThePrefabAndPatchesBrolyAI()
        {
            // Read only for its side effect, before LoadLog is inspected.
            _ = Game.PluginFolder;
            Assert.Contains("[Z Broly Reskin] Z Broly prefab loaded: ZBroly", Game.LoadLog);
            foreach (string method in new[] { "Start", "AttackPlayerClientRpc", "SendPosStream", "PosStreamClientRpc", "MuteSteps", "SendChargeSlam", "SpawnDoorExplosion", "SpawnBlast" })
            {
                Patches patches = Harmony.GetPatchInfo(AccessTools.DeclaredMethod(typeof(BrolyAI), method));
                // GetPatchInfo gives null for a method Harmony never patched, so the null check
                // turns that case into a failed assertion labelled with the method name.
                Assert.True(patches != null && patches.Postfixes.Count == 1, method);
            }
            Assert.Single(Harmony.GetPatchInfo(AccessTools.DeclaredMethod(typeof(EnemyAI), "Start")).Postfixes);
            Assert.Single(Harmony.GetPatchInfo(AccessTools.DeclaredMethod(typeof(StartOfRound), "Update")).Postfixes);
        }

        /// <summary>
        /// Each runs the start in a process of its own, since a process that has loaded BrolyAI
        /// keeps it.
        /// </summary>
        [Theory]
        [InlineData("ZBrolyReskin/zbrolyassets", null, "Z Broly AssetBundle missing!")]
        [InlineData("ZBrolyReskin/zbrolyassets", "{ \"prefabs\": [] }", "No Z Broly prefab found!")]
        [InlineData("BrolyCulo/ModAuthorTwo.BrolyCulo.dll", null, "BrolyCulo AI not found!")]
        public void AwakeErrorLogsAndPatchesNothing(string file, string replacement, string error)
        {
            // The example host's folder comes from assembly metadata fixed when the test assembly
            // is built.
            string exampleDir = typeof(LoadTests).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>().Single(a => a.Key == "ExampleDir").Value;
            string plugins = Directory.CreateTempSubdirectory("zbroly-start").FullName;
            foreach (string source in Directory.GetFiles(Path.Combine(exampleDir, "BepInEx", "plugins"), "*", SearchOption.AllDirectories))
            {
                string target = Path.Combine(plugins, Path.GetRelativePath(Path.Combine(exampleDir, "BepInEx", "plugins"), source));
                Directory.CreateDirectory(Path.GetDirectoryName(target));
                File.Copy(source, target);
            }
            // One file of a fresh copy of the plugins tree is deleted and, where a replacement is
            // given, rewritten with that text, such as JSON with an empty prefabs list.
            File.Delete(Path.Combine(plugins, file));
            if (replacement != null) File.WriteAllText(Path.Combine(plugins, file), replacement);

            var start = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true };
            start.ArgumentList.Add(Path.Combine(exampleDir, "Example.dll"));
            start.ArgumentList.Add(plugins);
            using Process process = Process.Start(start);
            // Standard output is read to its end before WaitForExit, so a full pipe cannot stall
            // the child process.
            string output = process.StandardOutput.ReadToEnd();
            process.WaitForExit();

            // A clean exit shows the error was logged rather than escaping the process as an
            // unhandled exception.
            Assert.Equal(0, process.ExitCode);
            Assert.Contains("[Error] [Z Broly Reskin] " + error, output);
            Assert.DoesNotContain("installed", output);
            Assert.DoesNotContain("Z Broly ready!", output);
        }
    }
}
