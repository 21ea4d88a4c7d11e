using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx.Bootstrap;
using CustomEnnemies;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ZBrolyReskin.Tests
{
    /// <summary>
    /// The host's part for the tests: the loader loads the plugins folder once per process, as in
    /// the game; each test then starts a scene of its own in one network role and steps its frames.
    /// </summary>
    public static class Game
    {
        public const float Frame = 1f / 60f;
        public static readonly List<string> Log = new List<string>();
        public static readonly List<string> LoadLog = new List<string>();
        public static readonly string PluginFolder;

        static Game()
        {
            Application.logMessageReceived += (message, stack, type) => Log.Add(message);
            // The process already holds these assemblies; the loader uses them as they are.
            _ = typeof(ZBrolyReskinPlugin).Assembly;
            _ = typeof(BrolyAI).Assembly;
            string root = Directory.CreateTempSubdirectory("zbroly-plugins").FullName;
            PluginFolder = Directory.CreateDirectory(Path.Combine(root, "ZBrolyReskin")).FullName;
            Directory.CreateDirectory(Path.Combine(root, "BrolyCulo"));
            foreach (string file in new[] { "ZBrolyReskin.dll", "zbrolyassets" }) File.Copy(Path.Combine(AppContext.BaseDirectory, file), Path.Combine(PluginFolder, file));
            File.Copy(Path.Combine(AppContext.BaseDirectory, "ModAuthorTwo.BrolyCulo.dll"), Path.Combine(root, "BrolyCulo", "ModAuthorTwo.BrolyCulo.dll"));
            Chainloader.Start(root);
            LoadLog.AddRange(Log);
        }

        public static string MusicPath
        {
            get { return Path.Combine(PluginFolder, "CustomAudio", "ChaseMusic.mp3"); }
        }

        /// <summary>A new scene with the game's objects, as host with these clients connected.</summary>
        public static NetworkManager Host(params ulong[] clients)
        {
            NetworkManager network = Scene();
            network.StartHost();
            foreach (ulong client in clients) network.ConnectClient(client);
            return network;
        }

        /// <summary>A new scene with the game's objects, as the client with this id.</summary>
        public static NetworkManager Client(ulong id)
        {
            NetworkManager network = Scene();
            network.LocalClientId = id;
            network.StartClient();
            return network;
        }

        private static NetworkManager Scene()
        {
            FrameLoop.Clear();
            Log.Clear();
            GameObject explosion = new GameObject("Explosion");
            explosion.SetActive(false);
            new GameObject("StartOfRound").AddComponent<StartOfRound>().explosionPrefab = explosion;
            new GameObject("HUD").AddComponent<HUDManager>();
            new GameObject("GameNetworkManager").AddComponent<GameNetworkManager>().localPlayerController = new GameObject("Player").AddComponent<PlayerControllerB>();
            new GameObject("RoundManager").AddComponent<RoundManager>().mapPropsContainer = new GameObject("Environment");
            return new GameObject("NetworkManager").AddComponent<NetworkManager>();
        }

        /// <summary>Spawns a BrolyAI owned by this client and runs its first frame.</summary>
        public static BrolyAI Spawn(ulong owner = NetworkManager.ServerClientId)
        {
            GameObject go = new GameObject("BrolyCulo");
            go.AddComponent<NetworkObject>();
            BrolyAI enemy = go.AddComponent<BrolyAI>();
            go.GetComponent<NetworkObject>().SpawnWithOwnership(owner);
            FrameLoop.Step(Frame);
            return enemy;
        }

        public static void Run(float seconds)
        {
            FrameLoop.Run(seconds, Frame);
        }

        public static int Count(string text)
        {
            return Log.Count(line => line.Contains(text));
        }

        public static Transform Visual(BrolyAI enemy)
        {
            return enemy.transform.Find("ZBrolyVisual");
        }

        public static Animator Animator(BrolyAI enemy)
        {
            return Visual(enemy).GetComponent<Animator>();
        }
    }
}
