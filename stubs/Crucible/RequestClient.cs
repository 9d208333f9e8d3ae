// Stand-in replacement for Crucible (the maker's library, not served): written only from Barter's calls.
using System;
using System.Globalization;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace ZalraRia.Cyribex.Crucible;

/// <summary>
/// Sends operation requests to the authority. This process is the host, so the authority is
/// here: the request and the reply still cross the operation's codec exactly as they would
/// cross the wire, and the task is complete when it is returned.
/// </summary>
public sealed class RequestClient
{
    private readonly OperationRegistry registry;

    internal RequestClient(OperationRegistry registry) => this.registry = registry;

    public Task<OperationResult<TReply>> InvokeAsync<TRequest, TReply>(string operationId, TRequest request,
        CancellationToken token)
    {
        if (token.IsCancellationRequested) return Task.FromCanceled<OperationResult<TReply>>(token);
        return Task.FromResult(Invoke<TRequest, TReply>(operationId, request));
    }

    private OperationResult<TReply> Invoke<TRequest, TReply>(string operationId, TRequest request)
    {
        Operation found = registry.Find(operationId);
        if (found == null)
            return OperationResult<TReply>.Rejected("UnknownOperation");
        if (!(found is Operation<TRequest, TReply> operation))
            return OperationResult<TReply>.Rejected("ContractMismatch");

        SessionSnapshot session = Plugin.Session;
        // Without a transport a client process cannot reach its server's handlers.
        if (session.Role == SessionRole.Client) return OperationResult<TReply>.Rejected("AuthorityUnreachable");

        byte[] wire;
        try { wire = operation.Codec.EncodeRequest(request) ?? throw new InvalidDataException("No request bytes"); }
        catch (Exception failure) { return OperationResult<TReply>.Faulted(failure.GetType().Name); }

        TRequest received;
        try { received = operation.Codec.DecodeRequest(wire); }
        catch (Exception) { return OperationResult<TReply>.Rejected("InvalidRequest"); }

        var context = new AuthorityContext(true, LocalActor(), LocalSender(), session);
        OperationExecution<TReply> execution;
        try { execution = operation.Handler(context, received); }
        catch (Exception failure)
        {
            CrucibleLog.Source?.LogWarning("Operation " + operationId + " faulted: " + failure);
            return OperationResult<TReply>.Faulted(failure.GetType().Name);
        }
        if (execution == null) return OperationResult<TReply>.Faulted("NoExecution");
        if (execution.State != OperationState.Success)
            return new OperationResult<TReply>(execution.State, default, execution.Code);

        try
        {
            byte[] reply = operation.Codec.EncodeReply(execution.Reply) ?? throw new InvalidDataException("No reply bytes");
            return new OperationResult<TReply>(OperationState.Success, operation.Codec.DecodeReply(reply), "");
        }
        catch (Exception) { return OperationResult<TReply>.Faulted("InvalidReply"); }
    }

    private static string LocalActor()
    {
        Player player = Player.m_localPlayer;
        return player == null ? "" : player.GetPlayerID().ToString(CultureInfo.InvariantCulture);
    }

    private static string LocalSender() => ZDOMan.GetSessionID().ToString(CultureInfo.InvariantCulture);
}
