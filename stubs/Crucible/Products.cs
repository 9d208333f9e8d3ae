// Stand-in replacement for Crucible (the maker's library, not served): written only from Barter's calls.
using System;
using System.Collections.Generic;

namespace ZalraRia.Cyribex.Crucible;

public enum MultiplayerPolicy { EveryoneMustHaveMod, ServerMustHaveMod, ClientMayHaveMod, NotEnforced }

/// <summary>What a product tells Crucible about itself when it registers.</summary>
public sealed class ProductMetadata
{
    public ProductMetadata(string guid, string name, Version version, Version protocol, Version minimumProtocol,
        MultiplayerPolicy policy, string family)
    {
        if (string.IsNullOrWhiteSpace(guid)) throw new ArgumentException("A product needs a GUID.", nameof(guid));
        Guid = guid;
        Name = string.IsNullOrEmpty(name) ? guid : name;
        Version = version ?? throw new ArgumentNullException(nameof(version));
        Protocol = protocol ?? throw new ArgumentNullException(nameof(protocol));
        MinimumProtocol = minimumProtocol ?? protocol;
        if (MinimumProtocol > Protocol) throw new ArgumentException("Minimum protocol above protocol.", nameof(minimumProtocol));
        Policy = policy;
        Family = family ?? "";
    }

    public string Guid { get; }
    public string Name { get; }
    public Version Version { get; }
    public Version Protocol { get; }
    public Version MinimumProtocol { get; }
    public MultiplayerPolicy Policy { get; }
    public string Family { get; }
}

/// <summary>A registered product; disposing it unregisters the product and disposes its operations.</summary>
public sealed class ProductRegistration : IDisposable
{
    private static readonly Dictionary<string, ProductRegistration> registered = new Dictionary<string, ProductRegistration>();
    private readonly List<IDisposable> owned = new List<IDisposable>();

    private ProductRegistration(ProductMetadata metadata) => Metadata = metadata;

    public ProductMetadata Metadata { get; }
    public bool IsDisposed { get; private set; }

    internal static ProductRegistration Register(ProductMetadata metadata)
    {
        if (metadata == null) throw new ArgumentNullException(nameof(metadata));
        if (registered.ContainsKey(metadata.Guid)) throw new InvalidOperationException(metadata.Guid + " is already registered.");
        return registered[metadata.Guid] = new ProductRegistration(metadata);
    }

    internal static bool IsRegistered(string guid) => guid != null && registered.ContainsKey(guid);

    internal void Own(IDisposable resource)
    {
        if (IsDisposed) throw new ObjectDisposedException(Metadata.Guid);
        owned.Add(resource);
    }

    internal void Release(IDisposable resource) => owned.Remove(resource);

    public void Dispose()
    {
        if (IsDisposed) return;
        IsDisposed = true;
        foreach (IDisposable resource in owned.ToArray()) resource.Dispose();
        owned.Clear();
        if (registered.TryGetValue(Metadata.Guid, out var known) && known == this) registered.Remove(Metadata.Guid);
    }
}
