// Stand-in replacement for Crucible (the maker's library, not served): written only from Barter's calls.
using System;
using System.Collections.Generic;

namespace ZalraRia.Cyribex.Crucible;

/// <summary>The operations the authority answers, by descriptor id.</summary>
public sealed class OperationRegistry
{
    private readonly Dictionary<string, Operation> operations = new Dictionary<string, Operation>();

    internal OperationRegistry() { }

    /// <summary>Answers descriptor.Id with handler; disposing the result, or the owner, removes it.</summary>
    public IDisposable Register<TRequest, TReply>(ProductRegistration owner, OperationDescriptor descriptor,
        IOperationCodec<TRequest, TReply> codec, Func<AuthorityContext, TRequest, OperationExecution<TReply>> handler)
    {
        if (owner == null || descriptor == null || codec == null || handler == null)
            throw new ArgumentNullException(owner == null ? nameof(owner) : descriptor == null ? nameof(descriptor)
                : codec == null ? nameof(codec) : nameof(handler));
        if (operations.ContainsKey(descriptor.Id))
            throw new InvalidOperationException("Operation " + descriptor.Id + " is already registered.");
        var operation = new Operation<TRequest, TReply>(this, owner, descriptor.Id, codec, handler);
        owner.Own(operation);
        operations.Add(descriptor.Id, operation);
        return operation;
    }

    internal Operation Find(string id) => id != null && operations.TryGetValue(id, out Operation found) ? found : null;

    internal void Remove(Operation operation)
    {
        if (operations.TryGetValue(operation.Id, out Operation known) && known == operation) operations.Remove(operation.Id);
    }
}

internal abstract class Operation : IDisposable
{
    private readonly OperationRegistry registry;
    private readonly ProductRegistration owner;

    protected Operation(OperationRegistry registry, ProductRegistration owner, string id)
    {
        this.registry = registry;
        this.owner = owner;
        Id = id;
    }

    internal string Id { get; }

    public void Dispose()
    {
        registry.Remove(this);
        owner.Release(this);
    }
}

internal sealed class Operation<TRequest, TReply> : Operation
{
    internal Operation(OperationRegistry registry, ProductRegistration owner, string id,
        IOperationCodec<TRequest, TReply> codec, Func<AuthorityContext, TRequest, OperationExecution<TReply>> handler)
        : base(registry, owner, id) { Codec = codec; Handler = handler; }

    internal IOperationCodec<TRequest, TReply> Codec { get; }
    internal Func<AuthorityContext, TRequest, OperationExecution<TReply>> Handler { get; }
}
