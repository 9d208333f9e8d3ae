// Stand-in for Jotunn: ConfigFileExtensions.BindConfig, ConfigurationManagerAttributes, SynchronizationManager's
// OnConfigurationSynchronized event (the host raises it), NetworkCompatibilityAttribute and its enums.
using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using Jotunn.Utils;

namespace Jotunn.Entities
{
    /// <summary>A console command a plug-in registers.</summary>
    public abstract class ConsoleCommand
    {
        public abstract string Name { get; }
        public abstract string Help { get; }
        public abstract void Run(string[] args);
    }
}

namespace Jotunn.Extensions
{
    public static class ConfigFileExtensions
    {
        /// <summary>Binds through ConfigFile.Bind, carrying the attributes (synced = admin only) as the description's tag.</summary>
        public static ConfigEntry<T> BindConfig<T>(this ConfigFile configFile, string section, string key, T defaultValue, string description,
            bool synced = true, int? order = null, AcceptableValueBase acceptableValues = null, Action<ConfigEntryBase> customDrawer = null,
            ConfigurationManagerAttributes configAttributes = null)
        {
            configAttributes ??= new ConfigurationManagerAttributes();
            configAttributes.IsAdminOnly = synced;
            if (order.HasValue) configAttributes.Order = order;
            if (customDrawer != null) configAttributes.CustomDrawer = customDrawer;
            return configFile.Bind(section, key, defaultValue, new ConfigDescription(description, acceptableValues, configAttributes));
        }
    }
}

namespace Jotunn.Managers
{
    public class ConfigurationSynchronizationEventArgs : EventArgs
    {
        public bool InitialSynchronization { get; set; }
        public HashSet<string> UpdatedPluginGUIDs { get; set; } = new HashSet<string>();
    }

    public static class SynchronizationManager
    {
        public static event EventHandler<ConfigurationSynchronizationEventArgs> OnConfigurationSynchronized;

        /// <summary>For the host: announces that the given plug-ins' synced settings arrived.</summary>
        public static void Synchronized(bool initial, params string[] pluginGuids)
            => OnConfigurationSynchronized?.Invoke(null, new ConfigurationSynchronizationEventArgs
            {
                InitialSynchronization = initial, UpdatedPluginGUIDs = new HashSet<string>(pluginGuids)
            });
    }
}

namespace Jotunn.Utils
{
    /// <summary>Display hints read by the configuration manager; IsAdminOnly marks a synced entry.</summary>
    public class ConfigurationManagerAttributes
    {
        public bool? Browsable;
        public bool? ReadOnly;
        public string Description;
        public int? Order;
        public Action<ConfigEntryBase> CustomDrawer;
        public bool IsAdminOnly;
    }

    public enum CompatibilityLevel { NotEnforced, VersionCheckOnly, EveryoneMustHaveMod, ClientMustHaveMod, ServerMustHaveMod, OnlySyncWhenInstalled }
    public enum VersionStrictness { None, Major, Minor, Patch }

    /// <summary>
    /// Nothing in this stub reads the attribute; in Jotunn it drives the mod and version check made
    /// when a client connects to a server.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class)]
    public class NetworkCompatibilityAttribute : Attribute
    {
        public NetworkCompatibilityAttribute(CompatibilityLevel enforceModOnClients, VersionStrictness enforceSameVersion)
        {
            EnforceModOnClients = enforceModOnClients;
            EnforceSameVersion = enforceSameVersion;
        }
        public CompatibilityLevel EnforceModOnClients { get; }
        public VersionStrictness EnforceSameVersion { get; }
    }
}
