// Stand-in for the BepInEx mod loader: the plug-in base class, its attributes, the folder paths and the loader that creates plug-ins.
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    /// <summary>Base of every plug-in. Like BepInEx, the constructor reads the [BepInPlugin] attribute
    /// and sets up the plug-in's config file and log, so both exist when Awake runs.</summary>
    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        public ConfigFile Config { get; }
        protected ManualLogSource Logger { get; }

        protected BaseUnityPlugin()
        {
            var meta = GetType().GetCustomAttribute<BepInPlugin>();
            string guid = meta != null ? meta.GUID : GetType().FullName;
            Logger = new ManualLogSource(meta != null ? meta.Name : GetType().Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, guid + ".cfg"));
        }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        public string GUID { get; }
        public string Name { get; }
        public string Version { get; }

        public BepInPlugin(string guid, string name, string version)
        {
            GUID = guid;
            Name = name;
            Version = version;
        }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInDependency : Attribute
    {
        public enum DependencyFlags { HardDependency = 1 }
        public BepInDependency(string guid, DependencyFlags flags = DependencyFlags.HardDependency) { }
    }

    /// <summary>Folders BepInEx uses; here they live under the current working folder.</summary>
    public static class Paths
    {
        public static string ConfigPath => Path.Combine(Directory.GetCurrentDirectory(), "BepInEx", "config");
    }
}

namespace BepInEx.Bootstrap
{
    /// <summary>Stand-in-only loader: creates each [BepInPlugin] class of an assembly on its own GameObject.</summary>
    public static class Chainloader
    {
        private static readonly ManualLogSource Log = new ManualLogSource("BepInEx");

        public static List<BaseUnityPlugin> LoadPlugins(Assembly assembly)
        {
            var loaded = new List<BaseUnityPlugin>();
            foreach (var type in assembly.GetTypes())
            {
                var meta = type.GetCustomAttribute<BepInPlugin>();
                if (meta == null || type.IsAbstract || !typeof(BaseUnityPlugin).IsAssignableFrom(type)) continue;
                Log.LogInfo($"Loading [{meta.Name} {meta.Version}]");
                var go = new GameObject(meta.Name);
                UnityEngine.Object.DontDestroyOnLoad(go);
                loaded.Add((BaseUnityPlugin)go.AddComponent(type));
            }
            Log.LogInfo($"{loaded.Count} plugins loaded");
            return loaded;
        }
    }
}
