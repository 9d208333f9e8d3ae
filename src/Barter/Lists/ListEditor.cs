/*
 * Lets the host or an admin replace one trade-list file from the editor. Submit queues a Crucible
 * request with its callback, and Tick, called repeatedly, hands each finished request's result to
 * that callback. On the server, Edit, registered by Initialize, checks role, permission, revision,
 * file name and list problems before it writes the file and reloads TradeLists.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using ZalraRia.Barter.Runtime;
using ZalraRia.Cyribex.Crucible;
using CruciblePlugin = ZalraRia.Cyribex.Crucible.Plugin;

namespace ZalraRia.Barter.Lists;

/// <summary>
/// The EditList operation: the list editor submits a whole file with the revision it opened, and
/// the authority writes it into the config folder only while nothing changed in between.
/// </summary>
internal static class ListEditor
{
    static IDisposable? registration;
    /// <summary>
    /// Callbacks run only from Tick, on the thread that calls it, never from the task itself.
    /// </summary>
    static readonly List<(Task<OperationResult<bool>> Task, Action<bool> Done)> pending = new();

    /// <summary>The host, or an admin, may edit once the lists are ready.</summary>
    internal static bool CanEdit => Runtime.Plugin.Active && TradeLists.Ready && ZNet.instance != null &&
        (ZNet.instance.IsServer() || ZNet.instance.LocalPlayerIsAdminOrHost());

    /// <summary>
    /// A null or unknown name yields a single problem; otherwise this is the same
    /// TradeBook.Problems check that Edit requires to be empty.
    /// </summary>
    internal static IReadOnlyList<string> ValidateSnapshot(string name, string text)
        => TradeLists.Files.ContainsKey(name ?? "")
            ? TradeBook.Problems(name, text ?? "")
            : new[] { "Unknown list file " + name + "." };

    internal static bool Submit(string name, string revision, string text, Action<bool> done)
    {
        // On false nothing is queued and done is never called.
        if (!CanEdit || done == null) return false;
        try
        {
            pending.Add((CruciblePlugin.RequestClient.InvokeAsync<ListEditRequest, bool>(BarterOperations.EditListId,
                new ListEditRequest { Name = name, Revision = revision, Text = text }, CancellationToken.None), done));
            return true;
        }
        catch (Exception exception)
        {
            Runtime.Plugin.Log?.Warning("List edit transport unavailable: " + exception.GetType().Name);
            return false;
        }
    }

    internal static void Initialize(ProductRegistration owner)
        => registration = CruciblePlugin.Services.Operations.Register<ListEditRequest, bool>(owner,
            BarterOperations.EditList, new ListEditCodec(), Edit);

    internal static void Tick()
    {
        // A snapshot of the finished requests, so removing them from pending inside the loop is
        // allowed.
        foreach (var submitted in pending.Where(p => p.Task.IsCompleted).ToArray())
        {
            pending.Remove(submitted);
            // A faulted or cancelled task gives no result, which reports false without a warning.
            OperationResult<bool>? result = submitted.Task.Status == TaskStatus.RanToCompletion ? submitted.Task.Result : null;
            if (result != null && result.State != OperationState.Success)
                Runtime.Plugin.Log?.Warning("List edit refused: " + result.Code);
            submitted.Done(result != null && result.State == OperationState.Success && result.Reply);
        }
    }

    static OperationExecution<bool> Edit(AuthorityContext context, ListEditRequest request)
    {
        if (!Runtime.Plugin.Active || ZNet.instance == null || !ZNet.instance.IsServer())
            return OperationExecution<bool>.Rejected("AuthorityUnavailable");
        // Local calls pass; a remote sender must match a connected peer's uid, written in
        // invariant culture, whose host name is an admin.
        if (!context.IsLocal && !ZNet.instance.GetPeers().Any(peer =>
                peer.m_uid.ToString(CultureInfo.InvariantCulture) == context.SenderId &&
                ZNet.instance.IsAdmin(peer.m_socket.GetHostName())))
            return OperationExecution<bool>.Rejected("NotAllowed");
        // The revision is computed from the files in force, so any change since the editor read
        // them refuses the edit.
        if (request.Revision != ListEditRules.Revision(TradeLists.Files))
            return OperationExecution<bool>.Rejected("StaleRevision");
        if (!TradeLists.Files.ContainsKey(request.Name))
            return OperationExecution<bool>.Rejected("UnknownFile");
        if (TradeBook.Problems(request.Name, request.Text).Count > 0)
            return OperationExecution<bool>.Rejected("InvalidList");
        // Reached only after every refusal check has passed, and before the disk is touched.
        context.MarkDecisionMade();
        string path = Path.Combine(BepInEx.Paths.ConfigPath, request.Name);
        // The text goes to a side file first and is then moved over the list, as UTF-8 without a
        // byte-order mark.
        string temp = path + ".edit";
        File.WriteAllText(temp, request.Text, new UTF8Encoding(false));
        File.Move(temp, path, true);
        // Reload clears the two-second wait, so the new files, book and revision apply at once.
        TradeLists.Reload();
        return OperationExecution<bool>.Success(true);
    }

    internal static void Shutdown()
    {
        registration?.Dispose();
        registration = null;
        // Queued callbacks are dropped without being called.
        pending.Clear();
    }
}
