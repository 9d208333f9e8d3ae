// Stand-in replacement for Crucible (the maker's library, not served): written only from Barter's calls.
using System;

namespace ZalraRia.Cyribex.Crucible;

public enum OperationState { Success, Rejected, Faulted }

/// <summary>Names an operation and the protocol its payloads follow.</summary>
public sealed class OperationDescriptor
{
    public OperationDescriptor(string id, Version protocol)
    {
        if (string.IsNullOrWhiteSpace(id)) throw new ArgumentException("An operation needs an id.", nameof(id));
        Id = id;
        Protocol = protocol ?? throw new ArgumentNullException(nameof(protocol));
    }

    public string Id { get; }
    public Version Protocol { get; }
}

/// <summary>Turns an operation's request and reply into the bytes that cross the wire, and back.</summary>
public interface IOperationCodec<TRequest, TReply>
{
    byte[] EncodeRequest(TRequest request);
    TRequest DecodeRequest(byte[] bytes);
    byte[] EncodeReply(TReply reply);
    TReply DecodeReply(byte[] bytes);
}

/// <summary>What a handler decided: a reply, or a rejection with a code.</summary>
public sealed class OperationExecution<T>
{
    private OperationExecution(OperationState state, T reply, string code)
    {
        State = state;
        Reply = reply;
        Code = code;
    }

    public OperationState State { get; }
    public T Reply { get; }
    public string Code { get; }

    public static OperationExecution<T> Success(T reply) => new OperationExecution<T>(OperationState.Success, reply, "");
    public static OperationExecution<T> Rejected(string code)
        => new OperationExecution<T>(OperationState.Rejected, default, string.IsNullOrEmpty(code) ? "Rejected" : code);
}

/// <summary>What the caller gets back: the reply on success, else why not (Code).</summary>
public sealed class OperationResult<T>
{
    internal OperationResult(OperationState state, T reply, string code)
    {
        State = state;
        Reply = reply;
        Code = code ?? "";
    }

    public OperationState State { get; }
    public T Reply { get; }
    public string Code { get; }

    internal static OperationResult<T> Rejected(string code) => new OperationResult<T>(OperationState.Rejected, default, code);
    internal static OperationResult<T> Faulted(string code) => new OperationResult<T>(OperationState.Faulted, default, code);
}

/// <summary>Who asks, and in which session; handed to the authority's handler.</summary>
public sealed class AuthorityContext
{
    internal AuthorityContext(bool isLocal, string actorId, string senderId, SessionSnapshot session)
    {
        IsLocal = isLocal;
        ActorId = actorId;
        SenderId = senderId;
        Session = session;
    }

    /// <summary>The request came from this process's own player.</summary>
    public bool IsLocal { get; }
    /// <summary>The asking player's id, invariant text.</summary>
    public string ActorId { get; }
    /// <summary>The asking peer's network id, invariant text.</summary>
    public string SenderId { get; }
    public SessionSnapshot Session { get; }
    /// <summary>The handler has changed state for this request.</summary>
    public bool DecisionMade { get; private set; }

    public void MarkDecisionMade() => DecisionMade = true;
}
