// Stand-in for BepInEx's plug-in model: BepInPlugin/BepInDependency attributes, PluginInfo,
// BaseUnityPlugin, Paths and Bootstrap.Chainloader (loads plug-in classes onto GameObjects),
// plus HarmonyX's UnpatchSelf as an extension over Lib.Harmony.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx.Configuration;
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
            this.Version = System.Version.TryParse(Version, out System.Version parsed) ? parsed : new System.Version(0, 0);
        }
        public string GUID { get; protected set; }
        public string Name { get; protected set; }
        public Version Version { get; protected set; }
        public static BepInPlugin FromType(Type type) => (BepInPlugin)GetCustomAttribute(type, typeof(BepInPlugin));
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInDependency : Attribute
    {
        [Flags] public enum DependencyFlags { HardDependency = 1, SoftDependency = 2 }
        public BepInDependency(string DependencyGUID, DependencyFlags Flags = DependencyFlags.HardDependency)
        {
            this.DependencyGUID = DependencyGUID;
            this.Flags = Flags;
            MinimumVersion = new Version(0, 0);
        }
        public BepInDependency(string DependencyGUID, string MinimumDependencyVersion) : this(DependencyGUID)
            => MinimumVersion = Version.TryParse(MinimumDependencyVersion, out Version parsed) ? parsed : new Version(0, 0);
        public string DependencyGUID { get; protected set; }
        public DependencyFlags Flags { get; protected set; }
        public Version MinimumVersion { get; protected set; }
    }

    public class PluginInfo
    {
        public BepInPlugin Metadata { get; internal set; }
        public IEnumerable<BepInDependency> Dependencies { get; internal set; } = Array.Empty<BepInDependency>();
        public string Location { get; internal set; }
        public BaseUnityPlugin Instance { get; internal set; }
        public override string ToString() => $"{Metadata?.Name} {Metadata?.Version}";
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            BepInPlugin metadata = BepInPlugin.FromType(GetType())
                ?? throw new InvalidOperationException(GetType() + " has no BepInPlugin attribute.");
            if (!Bootstrap.Chainloader.PluginInfos.TryGetValue(metadata.GUID, out PluginInfo info))
                info = new PluginInfo { Metadata = metadata, Location = GetType().Assembly.Location };
            info.Instance = this;
            Info = info;
            Logger = BepInEx.Logging.Logger.CreateLogSource(metadata.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, metadata.GUID + ".cfg"), false, metadata);
        }
        public PluginInfo Info { get; }
        protected ManualLogSource Logger { get; }
        public ConfigFile Config { get; }
    }

    /// <summary>BepInEx folders; the host points ConfigPath at its own folder.</summary>
    public static class Paths
    {
        public static string ConfigPath { get; set; } = Path.Combine(Environment.CurrentDirectory, "BepInEx", "config");
    }
}

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new Dictionary<string, PluginInfo>();
        static readonly List<PluginInfo> loaded = new List<PluginInfo>();

        /// <summary>Creates each plug-in class on its own GameObject, dependencies first; Awake runs here,
        /// Start and Update come from StandIn.Frame.</summary>
        public static IReadOnlyList<BaseUnityPlugin> Load(params Type[] pluginTypes)
        {
            // Only the given types are loaded. A BepInDependency naming a GUID outside them is
            // ignored, and so are its flags and its minimum version; BepInEx instead skips a
            // plug-in whose hard dependency is missing or older than required.
            var infos = pluginTypes.Select(type => (type, info: new PluginInfo
            {
                Metadata = BepInPlugin.FromType(type) ?? throw new ArgumentException(type + " has no BepInPlugin attribute."),
                Dependencies = type.GetCustomAttributes(typeof(BepInDependency), true).Cast<BepInDependency>().ToArray(),
                Location = type.Assembly.Location
            })).ToList();
            var ordered = new List<(Type type, PluginInfo info)>();
            var visiting = new HashSet<string>();
            void Visit((Type type, PluginInfo info) item)
            {
                if (ordered.Contains(item) || !visiting.Add(item.info.Metadata.GUID)) return;
                foreach (BepInDependency dependency in item.info.Dependencies)
                    foreach (var other in infos.Where(o => o.info.Metadata.GUID == dependency.DependencyGUID)) Visit(other);
                ordered.Add(item);
            }
            infos.ForEach(Visit);
            var created = new List<BaseUnityPlugin>();
            foreach (var (type, info) in ordered)
            {
                PluginInfos[info.Metadata.GUID] = info;
                loaded.Add(info);
                Logger.CreateLogSource("BepInEx").LogInfo($"Loading [{info.Metadata.Name} {info.Metadata.Version}]");
                // Each plug-in gets its own GameObject named after it here, while BepInEx adds
                // every plug-in as a component of one shared manager object.
                var holder = new GameObject(info.Metadata.Name);
                UnityEngine.Object.DontDestroyOnLoad(holder);
                created.Add((BaseUnityPlugin)holder.AddComponent(type));
            }
            return created;
        }

        /// <summary>Destroys the loaded plug-ins (last loaded first; OnDestroy runs) and clears PluginInfos.</summary>
        public static void Unload()
        {
            for (int index = loaded.Count - 1; index >= 0; index--)
                if (loaded[index].Instance) UnityEngine.Object.Destroy(loaded[index].Instance.gameObject);
            loaded.Clear();
            PluginInfos.Clear();
        }
    }
}

namespace HarmonyLib
{
    public static class HarmonyXExtensions
    {
        public static void UnpatchSelf(this Harmony harmony) => harmony.UnpatchAll(harmony.Id);
    }
}
