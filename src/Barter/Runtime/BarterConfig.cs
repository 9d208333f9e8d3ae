/*
 * Binds every Barter setting to a BepInEx config entry and keeps a map from setting to entry. Int
 * and float settings get range validation from the setting's bounds. Bind then registers every
 * non-Local entry with CyribexBlockedOptions under server scope. Get returns local values directly
 * and server-authoritative values through CyribexConfig.Effective, normalising both. GetFor lets a
 * trader policy override the global value. File change events are forwarded as Changed until
 * Shutdown detaches them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using ZalraRia.Barter.Config;
using ZalraRia.Barter.Pricing;
using ZalraRia.Cyribex.Crucible;

namespace ZalraRia.Barter.Runtime;

/// <summary>
/// Binds the Barter setting registry to a BepInEx configuration file and projects typed current
/// values.
/// </summary>
public sealed class BarterConfig
{
    const string Product = "com.cyribex.barter";

    readonly ConfigFile file;
    readonly Dictionary<BarterSetting, ConfigEntryBase> entries = new();
    BarterConfig(ConfigFile file)
    {
        this.file = file;

        // Automatic saving is paused while entries are bound and restored in finally even if a
        // bind throws. A single Save afterwards writes the file once.
        bool save = file.SaveOnConfigSet;
        file.SaveOnConfigSet = false;
        try
        {
            foreach (var setting in BarterSettings.All) BindSetting(setting);
        }
        finally
        {
            file.SaveOnConfigSet = save;
        }

        file.Save();
        file.SettingChanged += OnSettingChanged;
    }

    public static BarterConfig Bind(ConfigFile file, CyribexLog? log)
    {
        if (file is null) throw new ArgumentNullException(nameof(file));

        var config = new BarterConfig(file);

        // Any scope other than Local qualifies, not only ServerAuthoritative.
        foreach (var additive in config.entries.Where(p => p.Key.Scope != SettingScope.Local))
            CyribexBlockedOptions.Track(Product, additive.Value, ConfigScope.Server, true);

        // Only the Local and ServerAuthoritative scopes are counted in this message.
        log?.Verbose(
            "Configuration bound: " +
            config.entries.Count(p => p.Key.Scope == SettingScope.Local) + " Local, " +
            config.entries.Count(p => p.Key.Scope == SettingScope.ServerAuthoritative) + " ServerAuthoritative.");

        return config;
    }

    public ConfigEntryBase Entry(BarterSetting setting)
    {
        // A null setting throws ArgumentNullException; a setting that was never bound throws
        // ArgumentException.
        if (!(entries.TryGetValue(setting ?? throw new ArgumentNullException(nameof(setting)),
            out var entry))) throw new ArgumentException("Not a Barter setting.", nameof(setting));

        return entry;
    }

    public T Get<T>(BarterSetting<T> setting)
    {
        // The cast holds because BindSetting binds each BarterSetting<T> through Bind<T> with the
        // same T.
        var configured = (ConfigEntry<T>)Entry(setting);

        if (setting.Scope != SettingScope.ServerAuthoritative)
            return setting.Normalize(configured.Value);

        // The server-effective value is resolved with the setting's Default as the fallback and
        // then normalised.
        return setting.Normalize(CyribexConfig.Effective(
            configured, Product, ConfigScope.Server, setting.Default, true));
    }

    /// <summary>
    /// The global value from Get is passed as the fallback, so a trader without an override gets
    /// it.
    /// </summary>
    public T GetFor<T>(BarterSetting<T> setting, string trader)
        => TraderPolicies.Get(setting, trader, Get(setting));

    /// <summary>
    /// Each call builds a fresh snapshot by reading every purse setting at that moment.
    /// </summary>
    public PurseRules Purse() => new()
    {
        Enabled = Get(BarterSettings.Purse.Enabled),
        Flexible = Get(BarterSettings.Purse.FlexiblePricing),
        Minimum = Get(BarterSettings.Purse.MinimumBalance),
        Maximum = Get(BarterSettings.Purse.MaximumBalance),
        DailyIncrease = Get(BarterSettings.Purse.DailyIncrease),
        DailyDecrease = Get(BarterSettings.Purse.DailyDecrease),
        Discount = Get(BarterSettings.Purse.Discount),
        Markup = Get(BarterSettings.Purse.Markup),
        ReplenishDays = Get(BarterSettings.Purse.ReplenishDays)
    };

    public event EventHandler? Changed;

    public void Shutdown()
    {
        file.SettingChanged -= OnSettingChanged;
        // Clearing the event drops all subscribers, so none survive a later rebind.
        Changed = null;

        foreach (var entry in entries.Values) CyribexBlockedOptions.Untrack(entry);
    }

    void OnSettingChanged(object sender, SettingChangedEventArgs args) => Changed?.Invoke(this, EventArgs.Empty);

    void BindSetting(BarterSetting setting)
    {
        ConfigEntryBase entry;

        // Only bool, int, float and string are supported. Any other type throws, which aborts
        // construction.
        switch (setting)
        {
            case BarterSetting<bool> value:
                entry = Bind(value, null);
                break;
            case BarterSetting<int> value:
                entry = Bind(value, new AcceptableValueRange<int>((int)value.Minimum, (int)value.Maximum));
                break;
            case BarterSetting<float> value:
                entry = Bind(value, new AcceptableValueRange<float>((float)value.Minimum, (float)value.Maximum));
                break;
            case BarterSetting<string> value:
                entry = Bind(value, null);
                break;
            default:
                throw new NotSupportedException(setting.Id + ": unsupported value type " + setting.ValueType.Name + ".");
        }

        // Add throws if the same setting is bound twice.
        entries.Add(setting, entry);
    }

    /// <summary>
    /// Local maps to local config scope and every other scope maps to server scope.
    /// </summary>
    ConfigEntry<T> Bind<T>(BarterSetting<T> setting, AcceptableValueBase? acceptable)
        => CyribexConfig.Bind(file, setting.Section, setting.Key, setting.Default, setting.Description,
            setting.Scope == SettingScope.Local ? ConfigScope.Local : ConfigScope.Server, acceptable);
}
