// Stand-in for the BepInEx mod loader (BepInEx, BepInEx.Logging, BepInEx.Bootstrap): the chainloader
// loads every DLL of a plugins folder, then creates each [BepInPlugin] class on a GameObject, with
// Info.Location set to its DLL. A plugin's Logger prints with the plugin's name.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Bootstrap;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
            this.Version = new Version(Version);
        }

        public string GUID { get; }
        public string Name { get; }
        public Version Version { get; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInDependency : Attribute
    {
        public enum DependencyFlags
        {
            HardDependency = 1,
            SoftDependency = 2
        }

        public BepInDependency(string DependencyGUID, DependencyFlags Flags = DependencyFlags.HardDependency)
        {
            this.DependencyGUID = DependencyGUID;
            this.Flags = Flags;
        }

        public string DependencyGUID { get; }
        public DependencyFlags Flags { get; }
    }

    public class PluginInfo
    {
        public BepInPlugin Metadata { get; internal set; }
        public string Location { get; internal set; }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            // A class with no BepInPlugin attribute fails here with a NullReferenceException on
            // metadata, whereas BepInEx throws an error that names the missing attribute.
            BepInPlugin metadata = GetType().GetCustomAttribute<BepInPlugin>();
            Info = Chainloader.PluginInfos.TryGetValue(metadata.GUID, out PluginInfo info) ? info : new PluginInfo { Metadata = metadata, Location = GetType().Assembly.Location };
            Logger = new ManualLogSource(metadata.Name);
        }

        public PluginInfo Info { get; }
        protected ManualLogSource Logger { get; }
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        public ManualLogSource(string sourceName)
        {
            SourceName = sourceName;
        }

        public string SourceName { get; }

        public void LogInfo(object data) { UnityEngine.Debug.Log("[" + SourceName + "] " + data); }
        public void LogWarning(object data) { UnityEngine.Debug.LogWarning("[" + SourceName + "] " + data); }
        public void LogError(object data) { UnityEngine.Debug.LogError("[" + SourceName + "] " + data); }
    }
}

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        private static readonly ManualLogSource Log = new ManualLogSource("BepInEx");

        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new Dictionary<string, PluginInfo>();

        public static void Start(string pluginPath)
        {
            var loaded = new List<(Assembly assembly, string path)>();
            foreach (string path in Directory.GetFiles(pluginPath, "*.dll", SearchOption.AllDirectories).OrderBy(p => p, StringComparer.Ordinal))
            {
                // An assembly that the process has already loaded is used as it is.
                string name = AssemblyName.GetAssemblyName(path).Name;
                Assembly assembly = AppDomain.CurrentDomain.GetAssemblies().FirstOrDefault(a => a.GetName().Name == name) ?? Assembly.LoadFrom(path);
                loaded.Add((assembly, path));
            }
            var manager = new GameObject("BepInEx_Manager");
            foreach ((Assembly assembly, string path) in loaded)
            {
                // Plugins are created in path order and then in type order within each assembly;
                // BepInDependency is never read, whereas BepInEx sorts plugins by their
                // dependencies and skips one whose hard dependency is missing.
                foreach (Type type in assembly.GetTypes().Where(t => typeof(BaseUnityPlugin).IsAssignableFrom(t) && !t.IsAbstract))
                {
                    BepInPlugin metadata = type.GetCustomAttribute<BepInPlugin>();
                    if (metadata == null) continue;
                    var info = new PluginInfo { Metadata = metadata, Location = path };
                    PluginInfos[metadata.GUID] = info;
                    Log.LogInfo("Loading [" + metadata.Name + " " + metadata.Version + "]");
                    manager.AddComponent(type);
                }
            }
            Log.LogInfo("Chainloader startup complete");
        }
    }
}
