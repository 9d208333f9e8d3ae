// Stand-in replacement for Crucible (the maker's library, not served): written only from Barter's calls.
using System;
using System.Collections.Generic;

namespace ZalraRia.Cyribex.Crucible;

/// <summary>Crucible's services: product registration, step-aside, operations and capabilities.</summary>
public sealed class CrucibleServices
{
    internal CrucibleServices() { }

    public OperationRegistry Operations { get; } = new OperationRegistry();
    public StepAsideRegistry StepAside { get; } = new StepAsideRegistry();
    public CapabilityRegistry Capabilities { get; } = new CapabilityRegistry();

    public ProductRegistration Register(ProductMetadata metadata) => ProductRegistration.Register(metadata);
}

public sealed class StepAsideRegistry
{
    internal StepAsideRegistry() { }

    /// <summary>The source mods the product declared (empty when it declared none).</summary>
    public IReadOnlyList<SourceMod> Declared(string guid) => CyribexStepAside.Declared(guid);
}

/// <summary>A product offering a capability.</summary>
public sealed class CapabilityProvider
{
    public string Id { get; internal set; }
    public string Owner { get; internal set; }
    public Version Version { get; internal set; }
}

/// <summary>Capabilities products offer one another. Nothing on this machine offers one: nothing resolves.</summary>
public sealed class CapabilityRegistry
{
    internal CapabilityRegistry() { }

    public IReadOnlyList<CapabilityProvider> Providers(string id) => Array.Empty<CapabilityProvider>();

    public bool TryResolve<T>(string id, Version version, out T value)
    {
        value = default;
        return false;
    }
}
