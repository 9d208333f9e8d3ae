using System;

namespace ZalraRia.Barter.Config;

/// <summary>One configuration setting: where it lives in the cfg file and its bounds.</summary>
public abstract class BarterSetting
{
    private protected BarterSetting(string section, string key, string description,
        SettingScope scope, double minimum, double maximum)
    {
        Section = section; Key = key; Description = description; Scope = scope;
        Minimum = minimum; Maximum = maximum;
        // Id drops spaces but keeps case: "Flexible Pricing" in Purse gives
        // "Purse.FlexiblePricing". Per-trader policies are stored under Id, so renaming a section
        // or key detaches existing overrides.
        Id = section + "." + key.Replace(" ", "");
    }

    /// <summary>"Section.KeyWithoutSpaces", e.g. "Purse.MaximumBalance".</summary>
    public string Id { get; }
    public string Section { get; }
    public string Key { get; }
    public string Description { get; }
    public SettingScope Scope { get; }
    public double Minimum { get; }
    public double Maximum { get; }
    public abstract Type ValueType { get; }
}

/// <summary>A typed setting; <see cref="Normalize"/> brings any value into its bounds.</summary>
public sealed class BarterSetting<T> : BarterSetting
{
    /// <summary>
    /// Default is normalized as well. With the 0..0 default bounds, an int or float setting clamps
    /// every value to 0, so numeric settings must pass both bounds.
    /// </summary>
    internal BarterSetting(string section, string key, T @default, string description,
        SettingScope scope = SettingScope.ServerAuthoritative,
        double minimum = 0d, double maximum = 0d)
        : base(section, key, description, scope, minimum, maximum) => Default = Normalize(@default);

    public T Default { get; }
    public override Type ValueType => typeof(T);

    /// <summary>Clamps numbers into [Minimum, Maximum] (NaN gives the default), trims strings.</summary>
    public T Normalize(T value)
    {
        // Types other than int, float and string, such as bool, pass through unchanged.
        object result = value switch
        {
            int i => (object)(int)Math.Max(Minimum, Math.Min(Maximum, i)),
            float f => float.IsNaN(f) ? Default : (float)Math.Max(Minimum, Math.Min(Maximum, f)),
            string s => s.Trim(),
            null when typeof(T) == typeof(string) => "",
            _ => value
        };
        return (T)result;
    }
}
