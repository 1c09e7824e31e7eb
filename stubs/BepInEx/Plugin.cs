// Stand-in for the loader's BaseUnityPlugin, BepInPlugin, PluginInfo and Paths (the loader can't be had here).
using System;
using System.IO;
using System.Reflection;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        /// <summary>
        /// A version string that cannot be parsed throws here, where the loader's attribute stores
        /// a null Version instead.
        /// </summary>
        public BepInPlugin(string GUID, string Name, string Version) { this.GUID = GUID; this.Name = Name; this.Version = new Version(Version); }
        public string GUID { get; }
        public string Name { get; }
        public Version Version { get; }
    }

    public class PluginInfo
    {
        public BepInPlugin Metadata { get; internal set; }
        public BaseUnityPlugin Instance { get; internal set; }
        public string Location { get; internal set; }
        public override string ToString() => Metadata.Name + " " + Metadata.Version;
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        // Runs inside AddComponent, so Info, Logger and Config are there before Awake.
        protected BaseUnityPlugin()
        {
            Info = Chainloader.Loading ?? new PluginInfo { Metadata = GetType().GetCustomAttribute<BepInPlugin>(), Location = GetType().Assembly.Location };
            Info.Instance = this;
            Logger = new ManualLogSource(Info.Metadata.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, Info.Metadata.GUID + ".cfg"), false, Info.Metadata);
        }
        public PluginInfo Info { get; }
        protected ManualLogSource Logger { get; }
        public ConfigFile Config { get; }
    }

    public static class Paths
    {
        /// <summary>
        /// Defaults to the process's working directory, where the loader sets these folders from
        /// the game executable's location at startup.
        /// </summary>
        static Paths() { Init(Environment.CurrentDirectory); }
        public static string GameRootPath { get; private set; }
        public static string BepInExRootPath { get; private set; }
        public static string PluginPath { get; private set; }
        public static string ConfigPath { get; private set; }

        // Host control: the loader's folders under this game folder.
        public static void Init(string gameRoot)
        {
            GameRootPath = Path.GetFullPath(gameRoot);
            BepInExRootPath = Path.Combine(GameRootPath, "BepInEx");
            PluginPath = Path.Combine(BepInExRootPath, "plugins");
            ConfigPath = Path.Combine(BepInExRootPath, "config");
        }
    }
}

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        public static readonly System.Collections.Generic.Dictionary<string, PluginInfo> PluginInfos = new System.Collections.Generic.Dictionary<string, PluginInfo>();
        [ThreadStatic] internal static PluginInfo Loading;
        static readonly ManualLogSource Log = new ManualLogSource("BepInEx");

        // Host control: creates the plug-in on a new GameObject, as the loader does, and records it.
        public static PluginInfo Load(Type pluginType, string location = null)
        {
            PluginInfo info = new PluginInfo { Metadata = pluginType.GetCustomAttribute<BepInPlugin>(), Location = location ?? pluginType.Assembly.Location };
            Log.LogInfo("Loading [" + info + "]");
            PluginInfos[info.Metadata.GUID] = info;
            Loading = info;
            try { new GameObject(info.Metadata.Name).AddComponent(pluginType); }
            finally { Loading = null; }
            return info;
        }
    }
}
