/*
 * Runs both sides of a reserve-then-finish trade protocol for traders. On the client, TryBegin
 * writes each request to an on-disk journal before asking the authority to reserve it, and the
 * reply arrives through a polled observation that Tick drives. Finish then records the inventory
 * outcome in the journal and in a marker on the character, and RetryOutcomes reports it until the
 * authority acknowledges and the journal entry is closed. On the host, the handlers registered by
 * Initialize (Reserve, Complete, Recover) check per-token receipts stored on the trader's ZDO
 * against its purse ledger. All state is static and shared: the outcomes map, the journal, and the
 * marker bookkeeping, which CharacterLoaded and ReconcileCharacter rebuild after a character load.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using BepInEx;
using ZalraRia.Barter.Trading;
using ZalraRia.Cyribex.Crucible;
using UnityEngine;
using CruciblePlugin = ZalraRia.Cyribex.Crucible.Plugin;

namespace ZalraRia.Barter.Runtime;

/// <summary>
/// Every field is static and lives for the process. Shutdown resets the session flags and
/// observations but keeps outcomes and the loaded journal, so retained receipts survive a
/// reconnect.
/// </summary>
internal static class TradeAuthority
{
    /// <summary>
    /// Operation names passed to InvokeAsync when this client sends reserve and finish requests.
    /// </summary>
    private const string ReserveOperation = "meadworks.barter.reserve";
    private const string FinishOperation = "meadworks.barter.finish";
    private static Player loadedPlayer;
    /// <summary>
    /// Upper bound on how many non-journal markers PruneReceiptMarkers keeps in the old list,
    /// choosing the highest sequence numbers.
    /// </summary>
    internal const int MaxRetiredReceiptMarkers = 64;
    private const string MarkerPrefix = "meadworks.barter.receipt.";
    /// <summary>
    /// Set when a prune removed markers but the profile save failed and the markers were put back;
    /// while set, PruneWhenSessionChanges stops trying again.
    /// </summary>
    private static bool pruneSaveFailed;
    /// <summary>
    /// Character custom-data key for a receipt: the prefix, the current world id in invariant
    /// digits, a colon and the token. TryParseMarkerKey reads this layout back.
    /// </summary>
    private static string Marker(string token) => MarkerPrefix +
                                                  CruciblePlugin.Session.WorldId.ToString(
                                                      CultureInfo.InvariantCulture) + ":" + token;

    /// <summary>
    /// Returns -1 when there is no environment manager, so markers written then carry day -1 and
    /// never count as the current day during pruning.
    /// </summary>
    private static int CurrentDay() =>
        EnvMan.instance == null ? -1 : EnvMan.instance.GetCurrentDay();

    /// <summary>
    /// Succeeds only when Crucible is ready with authority and has a non-empty session id; on
    /// failure the out value is the empty string.
    /// </summary>
    private static bool CurrentSession(out string session)
    {
        session = "";
        if (!CruciblePlugin.IsReady || !CruciblePlugin.Session.AuthorityReady) return false;
        session = CruciblePlugin.Session.SessionId ?? "";
        return session.Length > 0;
    }

    /// <summary>
    /// Picks a sequence greater than every marker already on the player and at least
    /// nextMarkerSequence. For example, with nextMarkerSequence 3 and an existing marker of
    /// sequence 7, this returns sequence 8 and advances nextMarkerSequence to 9.
    /// </summary>
    private static string FormatMarker(Player player, TradeRequest request)
    {
        long sequence = nextMarkerSequence;
        if (player != null)
            foreach (KeyValuePair<string, string> marker in player.m_customData)
            {
                if (TryParseMarkerKey(marker.Key, out long _, out string _) &&
                    TryParseMarkerValue(marker.Value, out _, out long value, out int _,
                        out string _) && value >= sequence) sequence = value + 1L;
            }

        nextMarkerSequence = sequence + 1L;
        // The value layout is "2:" + fingerprint + "|" + sequence + "|" + day + "|" + session,
        // which TryParseMarkerValue expects. The session part is empty when no authority session
        // is ready.
        return "2:" + TradeCodec.Fingerprint(request) + "|" +
               sequence.ToString(CultureInfo.InvariantCulture) + "|" +
               CurrentDay().ToString(CultureInfo.InvariantCulture) + "|" +
               (CurrentSession(out string session) ? session : "");
    }

    /// <summary>
    /// Accepts only keys that begin with the prefix, have a non-empty long world id before the
    /// first colon, and have a token of 1 to 128 characters after it. Any other key is reported as
    /// not a marker.
    /// </summary>
    private static bool TryParseMarkerKey(string key, out long world, out string token)
    {
        world = 0L; token = "";
        if (key == null || !key.StartsWith(MarkerPrefix, StringComparison.Ordinal)) return false;
        string rest = key.Substring(MarkerPrefix.Length);
        int split = rest.IndexOf(':');
        if (split <= 0 || !long.TryParse(rest.Substring(0, split), NumberStyles.Integer,
                CultureInfo.InvariantCulture, out world)) return false;
        token = rest.Substring(split + 1);
        return token.Length > 0 && token.Length <= 128;
    }

    /// <summary>
    /// Takes three shapes. A bare "2" parses with an empty fingerprint and sequence 0. Exactly 46
    /// characters gives a fingerprint only. Longer values need '|' at index 46 followed by
    /// sequence|day|epoch. For example, "2:" + 44 characters + "|8|12|abc" gives sequence 8, day 12
    /// and epoch "abc".
    /// </summary>
    private static bool TryParseMarkerValue(string value, out string fingerprint,
        out long sequence, out int day, out string epoch)
    {
        fingerprint = ""; sequence = 0L; day = -1; epoch = "";
        if (value == "2") return true;
        if (value == null || !value.StartsWith("2:", StringComparison.Ordinal) || value.Length < 46)
            return false;
        // The fingerprint is taken as the 44 characters that follow "2:". Its content is not
        // checked here.
        fingerprint = value.Substring(2, 44);
        if (value.Length == 46) return true;
        if (value[46] != '|') return false;
        string rest = value.Substring(47);
        int split = rest.IndexOf('|'), dayEnd = split < 0 ? -1 : rest.IndexOf('|', split + 1);
        if (split <= 0 || dayEnd <= split) return false;
        // NumberStyles.None refuses signs and spaces, and a sequence of zero or less is refused.
        // The day allows a sign because CurrentDay can write -1.
        if (!long.TryParse(rest.Substring(0, split), NumberStyles.None,
                CultureInfo.InvariantCulture, out sequence) || sequence <= 0L) return false;
        if (!int.TryParse(rest.Substring(split + 1, dayEnd - split - 1), NumberStyles.Integer,
                CultureInfo.InvariantCulture, out day)) return false;
        epoch = rest.Substring(dayEnd + 1);
        return epoch.Length <= 128;
    }

    /// <summary>
    /// A marker with no fingerprint, the bare "2" form, matches any request. Otherwise the
    /// fingerprint must equal the request's own fingerprint exactly.
    /// </summary>
    private static bool MarkerMatches(string value, TradeRequest request)
    {
        return TryParseMarkerValue(value, out string fingerprint, out long _, out int _, out string _) &&
               (fingerprint.Length == 0 ||
                fingerprint == TradeCodec.Fingerprint(request));
    }

    /// <summary>
    /// True only when the local player carries a parseable marker for this token under the current
    /// world's key.
    /// </summary>
    internal static bool HasCharacterReceipt(string token) =>
        Player.m_localPlayer != null &&
        Player.m_localPlayer.m_customData.TryGetValue(Marker(token), out string value) &&
        TryParseMarkerValue(value, out _, out _, out _, out _);

    /// <summary>
    /// Poll closures added by Observe. Tick runs each one until its task completes.
    /// </summary>
    private static readonly List<Action> observations = new List<Action>();
    private static readonly List<IDisposable> registrations = new List<IDisposable>();
    /// <summary>
    /// Host-only map from token to the outcome recorded in this process. Complete treats a local
    /// caller's report as proven only when it matches this entry.
    /// </summary>
    private static readonly Dictionary<string, bool> localEvidence =
        new Dictionary<string, bool>(StringComparer.Ordinal);
    /// <summary>
    /// Marker keys that were on the character when it loaded or were saved since.
    /// ReconcileCharacter only trusts a phase-2 marker if its key is in this set.
    /// </summary>
    private static readonly HashSet<string> loadedMarkers =
        new HashSet<string>(StringComparer.Ordinal);
    private static long nextMarkerSequence = 1L;

    /// <summary>
    /// Rebuilds the set from markers whose key and value both parse. A null player leaves the set
    /// empty.
    /// </summary>
    private static void RememberMarkers(Player player)
    {
        loadedMarkers.Clear();
        if (player == null) return;
        foreach (KeyValuePair<string, string> item in player.m_customData)
        {
            if (TryParseMarkerKey(item.Key, out long _, out string _) &&
                TryParseMarkerValue(item.Value, out _, out long _, out int _, out string _))
                loadedMarkers.Add(item.Key);
        }
    }

    /// <summary>
    /// One parsed marker, used while PruneReceiptMarkers decides which markers to keep.
    /// </summary>
    private struct ReceiptMarker
    {
        internal string Key, Epoch;
        internal long World, Sequence;
        internal int Day;
        internal bool JournalOpen;
    }

    /// <summary>
    /// The session in which the last prune succeeded. PruneWhenSessionChanges compares against it
    /// to prune once per new session.
    /// </summary>
    private static string prunedSession = "";

    /// <summary>
    /// Deletes stale receipt markers from the character and saves the profile. If the save fails,
    /// it puts every deleted entry back. It does nothing when the journal cannot be read, because
    /// markers whose token is still in the journal must stay.
    /// </summary>
    private static void PruneReceiptMarkers(Player player, bool persist)
    {
        if (player == null || journalFailed) return;
        LoadJournal();
        if (journalFailed) return;
        bool sessionReady = CurrentSession(out string session);
        int day = CurrentDay();
        bool dayReady = day >= 0;
        List<ReceiptMarker> markers = new List<ReceiptMarker>();
        long world = CruciblePlugin.IsReady ? CruciblePlugin.Session.WorldId : 0L;
        foreach (KeyValuePair<string, string> item in player.m_customData)
        {
            if (!TryParseMarkerKey(item.Key, out long itemWorld, out string token) ||
                !TryParseMarkerValue(item.Value, out _, out long sequence, out int markerDay, out string epoch)) continue;
            // Keeps nextMarkerSequence above every marker seen, so markers written later sort as
            // newer.
            if (sequence >= nextMarkerSequence) nextMarkerSequence = sequence + 1L;
            markers.Add(new ReceiptMarker
            {
                Key = item.Key, Epoch = epoch ?? "", World = itemWorld, Sequence = sequence,
                Day = markerDay, JournalOpen = outcomes.ContainsKey(token)
            });
        }
        // Keys placed in this set are skipped by the deletion loop further down. In practice it
        // holds the markers that stay.
        HashSet<string> remove = new HashSet<string>(StringComparer.Ordinal);
        List<ReceiptMarker> old = new List<ReceiptMarker>();
        foreach (ReceiptMarker marker in markers)
        {
            // A marker whose token is still open in the journal is always kept. A marker with no
            // session epoch falls through without being added, so it is deleted.
            if (marker.JournalOpen) { remove.Add(marker.Key); continue; }
            if (marker.Epoch.Length == 0) continue;
            bool sameWorld = world != 0L && marker.World == world;
            bool sameSession = sameWorld && sessionReady &&
                               string.Equals(marker.Epoch, session,
                                   StringComparison.Ordinal);
            bool sameDay = sameWorld && dayReady && marker.Day == day;
            // A marker from this world, while a session is known, that has neither this session
            // nor today's day is deleted.
            if (sameWorld && sessionReady && !sameSession && !sameDay) continue;
            // With no session known, markers from this world that are not from today are kept.
            // Everything else, meaning other worlds, this session or today, goes to the capped old
            // list.
            if (sameWorld && !sessionReady && !sameDay) remove.Add(marker.Key);
            else old.Add(marker);
        }
        // Sorts by sequence, highest first, with ties broken by reverse ordinal key. For example,
        // sequences 5, 9, 9 order as the two 9s (larger key first) and then 5, so the newest
        // markers survive the cap.
        old.Sort((a, b) =>
        {
            int order = b.Sequence.CompareTo(a.Sequence);
            return order == 0 ? string.CompareOrdinal(b.Key, a.Key) : order;
        });
        int kept = 0;
        foreach (ReceiptMarker marker in old)
        {
            // Only the first MaxRetiredReceiptMarkers of the sorted old list are kept; the rest
            // are deleted.
            if (kept >= MaxRetiredReceiptMarkers) break;
            remove.Add(marker.Key); kept++;
        }
        List<KeyValuePair<string, string>> removed =
            new List<KeyValuePair<string, string>>();
        List<string> wasLoaded = new List<string>();
        foreach (ReceiptMarker marker in markers)
        {
            // Keeps a copy of each deleted entry and whether it was in loadedMarkers, so a failed
            // save can restore both exactly.
            if (remove.Contains(marker.Key) ||
                !player.m_customData.TryGetValue(marker.Key, out string value)) continue;
            removed.Add(new KeyValuePair<string, string>(marker.Key, value));
            if (loadedMarkers.Contains(marker.Key)) wasLoaded.Add(marker.Key);
            player.m_customData.Remove(marker.Key);
            loadedMarkers.Remove(marker.Key);
        }
        // Nothing was deleted, so there is nothing to persist and the prune counts as done for
        // this session.
        if (removed.Count == 0) { pruneSaveFailed = false; if (sessionReady) prunedSession = session; return; }
        // When persist is false the in-memory deletion stands without a save.
        if (!persist || TryPersistCharacter(player)) { pruneSaveFailed = false; if (sessionReady) prunedSession = session; return; }
        // The save failed, so the deleted markers are restored and further session-change prunes
        // are suspended.
        foreach (KeyValuePair<string, string> item in removed)
            player.m_customData[item.Key] = item.Value;
        foreach (string key in wasLoaded) loadedMarkers.Add(key);
        pruneSaveFailed = true;
    }

    /// <summary>
    /// Saves only when the game profile belongs to this player and the save system has no join-code
    /// mismatch flag. Exceptions are logged and reported as false.
    /// </summary>
    private static bool TryPersistCharacter(Player player)
    {
        try
        {
            PlayerProfile profile = Game.instance?.GetPlayerProfile();
            if (player == null || profile == null || profile.GetPlayerID() != player.GetPlayerID() ||
                SaveSystem.HasSessionFlag(SaveSystemSessionFlags.JoinCodeMismatch)) return false;
            profile.SavePlayerData(player);
            return profile.Save();
        }
        catch (Exception failure)
        {
            Plugin.Log?.Warning("Character receipt prune could not be saved: " +
                                failure.GetType().Name);
            return false;
        }
    }

    /// <summary>
    /// Prunes at most once per authority session, and never after a prune save has failed.
    /// </summary>
    private static void PruneWhenSessionChanges(Player player)
    {
        if (pruneSaveFailed || player == null || !CurrentSession(out string session) ||
            session == prunedSession) return;
        PruneReceiptMarkers(player, true);
    }

    /// <summary>
    /// Retained trades keyed by token. An entry stays until the authority acknowledges its outcome,
    /// or until the authority definitely rejects its reservation.
    /// </summary>
    private static readonly Dictionary<string, Recovery> outcomes =
        new Dictionary<string, Recovery>(StringComparer.Ordinal);

    /// <summary>
    /// Strips every key with the receipt prefix from the player before a character is loaded and
    /// forgets the loaded player. Markers from a previous character therefore never carry over;
    /// only those the load restores are seen.
    /// </summary>
    internal static void BeforeCharacterLoad(Player player)
    {
        loadedPlayer = null;
        loadedMarkers.Clear();
        foreach (string key in new List<string>(player.m_customData.Keys))
        {
            if (key.StartsWith(MarkerPrefix, StringComparison.Ordinal))
                player.m_customData.Remove(key);
        }
    }

    /// <summary>
    /// The order matters. The journal is loaded first so pruning keeps markers of open entries, and
    /// markers are remembered after pruning so loadedMarkers holds only survivors. Every retained
    /// entry is then reset to await reconciliation against this character.
    /// </summary>
    internal static void CharacterLoaded(Player player)
    {
        loadedPlayer = player;
        LoadJournal();
        PruneReceiptMarkers(player, true);
        RememberMarkers(player);
        foreach (Recovery recovery in outcomes.Values)
        {
            recovery.Reopened = true;
            recovery.CharacterSaved = false;
            recovery.State = new TradeRecovery(recovery.Journal.World, recovery.Journal.Actor);
            // Phase 0 (never reserved) and phase 3 (failed) resolve as a failure outcome. Phases 1
            // and 2 wait for inventory evidence.
            if (recovery.Journal.Phase == 0 || recovery.Journal.Phase == 3)
                recovery.State.InventoryFinished(false);
            else recovery.State.InventoryStarting();
        }
    }

    /// <summary>
    /// The journal file sits beside the config files, and RecoveryStatus shows this same path to
    /// the player.
    /// </summary>
    private static readonly TradeJournal journal = new TradeJournal(Path.Combine(Paths.ConfigPath, "Barter.Recovery"));
        
    /// <summary>
    /// Elapsed seconds from this clock are passed to TryDispatch when deciding whether to resend an
    /// outcome.
    /// </summary>
    private static readonly Stopwatch clock = Stopwatch.StartNew();
    /// <summary>
    /// journalLoaded makes LoadJournal run once. journalFailed stops new trades and reconciliation.
    /// recovering marks a RequestRecovery call in flight and also pauses RetryOutcomes.
    /// </summary>
    private static bool journalLoaded, journalFailed, recovering;

    /// <summary>
    /// Trading is blocked whenever RecoveryStatus returns a message.
    /// </summary>
    internal static bool RecoveryBlocked => RecoveryStatus.Length > 0;
    internal static string UnavailableReason =>
        RecoveryStatus.Length > 0 ? RecoveryStatus : BarterText.Text("trade_unavailable");

    /// <summary>
    /// Returns the unreadable-journal message when the journal failed. Otherwise it returns the
    /// pending message for the first entry of this world and player that has no outcome yet, or
    /// empty when none.
    /// </summary>
    internal static string RecoveryStatus
    {
        get
        {
            if (Player.m_localPlayer == null || !CruciblePlugin.IsReady) return "";
            string path = Path.Combine(Paths.ConfigPath, "Barter.Recovery");
            if (journalFailed) return BarterText.Format("trade_recovery_unreadable", path);
            string actor = Player.m_localPlayer.GetPlayerID().ToString(CultureInfo.InvariantCulture);
            foreach (Recovery pending in outcomes.Values)
            {
                if (pending.Journal.World != CruciblePlugin.Session.WorldId ||
                    pending.Journal.Actor != actor ||
                    pending.State.Outcome != null) continue;
                return BarterText.Format("trade_recovery_pending", pending.Request.Token, path);
            }
            return "";
        }
    }

    internal static bool RecoveryInFlight => recovering;

    /// <summary>
    /// Registers the three host handlers under the owner. The handles are kept so Shutdown can
    /// dispose them.
    /// </summary>
    internal static void Initialize(ProductRegistration owner)
    {
        registrations.Add(CruciblePlugin.Services.Operations.Register<TradeRequest, bool>(owner,
            BarterOperations.Reserve, new TradeCodec(), Reserve));
        registrations.Add(CruciblePlugin.Services.Operations.Register<FinishRequest, bool>(owner,
            BarterOperations.Finish, new FinishCodec(), Complete));
        registrations.Add(CruciblePlugin.Services.Operations.Register<TradeRequest, bool>(owner,
            BarterOperations.Recover, new TradeCodec(), Recover));
    }

    /// <summary>
    /// Handles only the first retained entry that belongs to this world and player, and returns
    /// after starting its request. Each further entry needs another call.
    /// </summary>
    internal static void RequestRecovery()
    {
        if (recovering || !Plugin.Active || !CruciblePlugin.IsReady ||
            !CruciblePlugin.Session.AuthorityReady || Player.m_localPlayer == null) return;
        LoadJournal();
        if (journalFailed) { RecoveryMessage(false); return; }
        ReconcileLoadedCharacter();
        Player player = Player.m_localPlayer;
        string actor = player.GetPlayerID().ToString(CultureInfo.InvariantCulture);
        foreach (Recovery pending in new List<Recovery>(outcomes.Values))
        {
            if (pending.Journal.World != CruciblePlugin.Session.WorldId ||
                pending.Journal.Actor != actor) continue;
            recovering = true;
            try
            {
                // With no outcome yet and an unblocked inventory, the current inventory is
                // compared against the journal. If TradeRecovery.CanConfirm accepts it, the trade
                // is finished as a success.
                if (pending.State.Outcome == null && !SafeTradeInventory.IsBlocked(player.GetInventory()))
                {
                    ZPackage package = new ZPackage();
                    player.GetInventory().Save(package);
                    string inventory = Convert.ToBase64String(package.GetArray());
                    if (TradeRecovery.CanConfirm(pending.Journal, inventory))
                        Finish(pending.Request, true);
                }
                player.Message(MessageHud.MessageType.Center, BarterText.Text("trade_recovery_requested"));
                // A known outcome is reported as a finish. Without one, the host is asked to
                // recover from its own receipt state.
                if (pending.State.Outcome != null)
                {
                    pending.Reopened = false;
                    FinishRequest finish = new FinishRequest
                    {
                        Trade = pending.Request,
                        Success = pending.State.Outcome.Value
                    };
                    Observe(CruciblePlugin.RequestClient.InvokeAsync<FinishRequest, bool>(
                        FinishOperation, finish, CancellationToken.None), result =>
                    {
                        bool acknowledged = Acknowledged(result, pending);
                        pending.State.Reply(acknowledged);
                        // A phase-2 success is only closed once its character marker is saved.
                        // Until then the entry stays open for reconciliation.
                        if (acknowledged) { if (pending.Journal.Phase != 2 || pending.CharacterSaved) CloseAcknowledgedJournal(pending); }
                        recovering = false;
                        RecoveryMessage(acknowledged);
                    });
                }
                else Observe(CruciblePlugin.RequestClient.InvokeAsync<TradeRequest, bool>(
                    BarterOperations.RecoverId, pending.Request, CancellationToken.None), result =>
                {
                    bool settled = result != null && result.State == OperationState.Success && result.Reply;
                    if (settled) CloseAcknowledgedJournal(pending);
                    recovering = false;
                    RecoveryMessage(settled);
                });
                // The recovering flag is cleared only in the callbacks, so a second request cannot
                // start while this one awaits its reply.
                return;
            }
            catch (Exception failure)
            {
                recovering = false;
                Plugin.Log?.Warning("Trade recovery request retained: " + failure.GetType().Name);
                RecoveryMessage(false);
                return;
            }
        }
        // Reached when this player has no retained entry in this world.
        RecoveryMessage(!RecoveryBlocked);
    }

    private static void RecoveryMessage(bool resolved)
    {
        Player.m_localPlayer?.Message(MessageHud.MessageType.Center,
            BarterText.Text(resolved ? "trade_recovery_resolved" : "trade_recovery_uncertain"));
    }

    /// <summary>
    /// Host handler. When the receipt already records an outcome (states 1, 2, 5 or 6) but not yet
    /// its application, it replays Complete with that outcome. Otherwise it finalizes the trader's
    /// previous ledger entry and reports success only if that applied this receipt.
    /// </summary>
    private static OperationExecution<bool> Recover(AuthorityContext context, TradeRequest request)
    {
        if (!Plugin.Active || ZNet.instance == null || !ZNet.instance.IsServer())
            return OperationExecution<bool>.Rejected("AuthorityUnavailable");
        ZDO zdo = TraderZdo(request);
        if (zdo == null) return OperationExecution<bool>.Rejected("TraderUnavailable");
        AuthorityReceipt receipt = AuthorityReceipt.Read(zdo, request.Token);
        if (receipt == null || receipt.Actor != context.ActorId ||
            receipt.Fingerprint != TradeCodec.Fingerprint(request))
            return OperationExecution<bool>.Rejected("ReceiptMismatch");
        // States 1 and 5 carry a success outcome; states 2 and 6 carry a failure.
        if (!receipt.Applied && receipt.State is 1 or 2 or 5 or 6)
            return Complete(context, new FinishRequest
            {
                Trade = request,
                Success = receipt.State is 1 or 5
            });
        PurseLedger ledger = Purses.ReadLedger(zdo, 0);
        AuthorityReceipt.FinalizePrevious(zdo, ledger);
        receipt = AuthorityReceipt.Read(zdo, request.Token);
        return receipt.Applied ? OperationExecution<bool>.Success(true) :
            OperationExecution<bool>.Rejected("RecoveryNeedsInventoryEvidence");
    }

    /// <summary>
    /// Returns true once the reservation has been sent; complete is called later from Tick with a
    /// permit or null. Refuses when the journal is unreadable, when 256 or more entries for this
    /// world are retained, or when this player already has one without an outcome.
    /// </summary>
    internal static bool TryBegin(StoreGui store, TradeRequest request, Action<TradePermit> complete)
    {
        if (!Plugin.Active || !CruciblePlugin.IsReady || store == null || store.m_trader == null ||
            !CruciblePlugin.Session.AuthorityReady ||
            complete == null || Player.m_localPlayer == null) return false;
        LoadJournal();
        if (journalFailed) return false;
        int unresolved = 0;
        foreach (Recovery retained in outcomes.Values)
        {
            if (retained.Journal.World == CruciblePlugin.Session.WorldId) unresolved++;
        }
        if (unresolved >= 256) return false;
        ReconcileLoadedCharacter();
        long playerId = Player.m_localPlayer.GetPlayerID();
        string actor = playerId.ToString(CultureInfo.InvariantCulture);
        // One unresolved trade per player and world at a time.
        foreach (Recovery pending in outcomes.Values)
        {
            if (pending.Journal.World == CruciblePlugin.Session.WorldId &&
                pending.Journal.Actor == actor &&
                pending.State.Outcome == null) return false;
        }
        ZNetView view = store.m_trader.GetComponent<ZNetView>();
        if (view == null || !view.IsValid()) return false;
        ZDOID trader = view.GetZDO().m_uid;
        request.TraderUser = trader.UserID;
        request.TraderId = trader.ID;
        // Each attempt gets a fresh 32-digit token, and the epoch ties it to the current authority
        // session, which Reserve checks.
        request.Token = Guid.NewGuid().ToString("N");
        request.Epoch = CruciblePlugin.Session.SessionId;
        long generation = CruciblePlugin.Session.Generation;
        Recovery recovery = new Recovery
        {
            Request = request,
            State = new TradeRecovery(CruciblePlugin.Session.WorldId, actor),
            Journal = new JournalEntry
            {
                Token = request.Token,
                World = CruciblePlugin.Session.WorldId,
                Actor = actor,
                Request = new TradeCodec().EncodeRequest(request)
            }
        };
        // The request is journaled before anything is sent. If the process stops after the host
        // reserves, the entry still exists for recovery.
        try { journal.Save(recovery.Journal); }
        catch (Exception failure)
        {
            journalFailed = true;
            Plugin.Log?.Warning("Trade journal unavailable: " + failure.GetType().Name);
            return false;
        }
        // Added only after the journal save succeeded. A transport failure after this point leaves
        // the entry retained.
        outcomes.Add(request.Token, recovery);
        Task<OperationResult<bool>> operation;
        try { operation = CruciblePlugin.RequestClient.InvokeAsync<TradeRequest, bool>(ReserveOperation, request,
            CancellationToken.None); }
        catch (Exception failure)
        {
            Plugin.Log?.Warning("Trade reservation transport unavailable: " + failure.GetType().Name);
            recovery.State.ReservationEnded();
            return false;
        }
        Observe(operation, result =>
        {
            if (result != null && result.State == OperationState.Success && result.Reply)
            {
                TradePermit permit = new TradePermit(request, generation);
                // If the session generation changed while waiting, the reservation is finished as
                // a failure rather than being used.
                if (!permit.IsCurrent) { permit.Finish(false); complete(null); return; }
                try
                {
                    ZPackage package = new ZPackage();
                    Player.m_localPlayer.GetInventory().Save(package);
                    // The pre-trade inventory snapshot and phase 1 are saved before the permit is
                    // handed out, so recovery has the before-state.
                    recovery.Journal.BeforeInventory = Convert.ToBase64String(package.GetArray());
                    recovery.Journal.Phase = 1;
                    journal.Save(recovery.Journal);
                }
                catch (Exception failure)
                {
                    Plugin.Log?.Warning("Trade journal refused inventory start: " + failure.GetType().Name);
                    permit.Finish(false);
                    complete(null);
                    return;
                }
                recovery.State.InventoryStarting();
                complete(permit);
            }
            else
            {
                Plugin.Log?.Warning("Trade reservation rejected: " + (result?.Code ?? "TransportFailure") +
                                    "; receipt " + request.Token);
                recovery.State.ReservationEnded();
                // Only an explicit rejection or fault drops the journal entry. A null result means
                // the outcome is unknown, so the entry stays.
                if (result != null && (result.State == OperationState.Rejected ||
                                       result.State == OperationState.Faulted))
                {
                    journal.Remove(request.Token, false);
                    outcomes.Remove(request.Token);
                }
                complete(null);
            }
        });
        return true;
    }

    /// <summary>
    /// Adds a poll closure that Tick runs. Once the task completes, the closure removes itself and
    /// calls complete with the result, or with null if the task faulted or was cancelled.
    /// </summary>
    private static void Observe<T>(Task<OperationResult<T>> task, Action<OperationResult<T>> complete)
    {
        Action poll = null;
        poll = () =>
        {
            if (!task.IsCompleted) return;
            observations.Remove(poll);
            complete(task.Status == TaskStatus.RanToCompletion ? task.Result : null);
        };
        observations.Add(poll);
    }

    /// <summary>
    /// Must be called regularly. It is the only place observation callbacks run, and it also drives
    /// reconciliation and outcome resends.
    /// </summary>
    internal static void Tick()
    {
        LoadJournal();
        ReconcileLoadedCharacter();
        // Iterates over a copy because each poll removes itself. A callback that throws is
        // dropped, and its entry stays retained.
        foreach (Action observe in observations.ToArray())
        {
            try { observe(); }
            catch (Exception failure)
            {
                observations.Remove(observe);
                Plugin.Log?.Warning("Trade observation failed; unresolved reservations remain locked: " +
                                    failure.GetType().Name);
                Player.m_localPlayer?.Message(MessageHud.MessageType.Center, UnavailableReason);
            }
        }
        RetryOutcomes();
    }

    /// <summary>
    /// Records the inventory outcome for a retained token; unknown tokens are ignored. Any failure
    /// puts the entry back to awaiting evidence instead of resolving it.
    /// </summary>
    internal static void Finish(TradeRequest request, bool success)
    {
        if (!outcomes.TryGetValue(request.Token, out Recovery recovery)) return;
        // A success can only be recorded for the player and world that started the trade.
        // Otherwise the entry keeps waiting.
        if (success && (Player.m_localPlayer == null || !CruciblePlugin.IsReady ||
                        recovery.Journal.World != CruciblePlugin.Session.WorldId ||
                        recovery.Journal.Actor != Player.m_localPlayer.GetPlayerID().ToString(CultureInfo.InvariantCulture)))
        {
            recovery.State.InventoryStarting();
            return;
        }
        try
        {
            if (success)
            {
                // Already consumed and saved on the character, so the success is only re-marked
                // and resent.
                if (recovery.Journal.Consumed && recovery.CharacterSaved)
                {
                    recovery.State.InventoryFinished(true);
                    RetryOutcomes();
                    return;
                }
                ZPackage package = new ZPackage();
                Player.m_localPlayer.GetInventory().Save(package);
                string inventory = Convert.ToBase64String(package.GetArray());
                // Once a consumed inventory has been recorded, a later success must show the
                // identical inventory. For example, if an item moved since the first Finish, the
                // snapshots differ and the entry waits instead.
                if (recovery.Journal.Consumed &&
                    recovery.Journal.AfterInventory != inventory)
                {
                    recovery.State.InventoryStarting(); return;
                }
                recovery.Journal.AfterInventory = inventory;
                recovery.Journal.Consumed = true;
            }
            // Phase 2 marks success and phase 3 marks failure. The journal is saved before the
            // character marker, so a crash between them leaves phase 2 with no saved marker, which
            // ReconcileCharacter sends back to waiting.
            recovery.Journal.Phase = success ? (byte)2 : (byte)3;
            journal.Save(recovery.Journal);
            if (success)
            {
                SaveCharacterReceipt(recovery);
                recovery.CharacterSaved = true;
            }
            // On the host, the outcome is also remembered as local evidence for Complete.
            if (ZNet.instance != null && ZNet.instance.IsServer())
                localEvidence[request.Token] = success;
        }
        catch (Exception failure)
        {
            recovery.State.InventoryStarting();
            Plugin.Log?.Warning("Trade outcome journal unavailable; receipt retained: " + failure.GetType().Name);
            return;
        }
        recovery.State.InventoryFinished(success);
        RetryOutcomes();
    }

    /// <summary>
    /// Writes this trade's marker and saves the profile, throwing IOException when the profile is
    /// not this player's or the save fails. On failure the key's previous value, or its absence, is
    /// restored before the exception is rethrown.
    /// </summary>
    private static void SaveCharacterReceipt(Recovery recovery)
    {
        Player player = Player.m_localPlayer;
        PlayerProfile profile = Game.instance?.GetPlayerProfile();
        if (player == null || profile == null || profile.GetPlayerID() != player.GetPlayerID() ||
            SaveSystem.HasSessionFlag(SaveSystemSessionFlags.JoinCodeMismatch))
            throw new IOException("Character profile cannot save the trade receipt");
        string key = Marker(recovery.Request.Token);
        bool had = player.m_customData.TryGetValue(key, out string previous);
        player.m_customData[key] = FormatMarker(player, recovery.Request);
        try
        {
            profile.SavePlayerData(player);
            if (!profile.Save()) throw new IOException("Character receipt save failed");
            loadedMarkers.Add(key);
        }
        catch
        {
            if (had) player.m_customData[key] = previous;
            else player.m_customData.Remove(key);
            throw;
        }
    }

    /// <summary>
    /// Sends a finish for every entry whose TradeRecovery allows dispatch now. Nothing is sent
    /// while a recovery request is in flight or authority is unavailable.
    /// </summary>
    private static void RetryOutcomes()
    {
        if (recovering || !Plugin.Active || !CruciblePlugin.IsReady ||
            !CruciblePlugin.Session.AuthorityReady || Player.m_localPlayer == null)
            return;
        string actor = Player.m_localPlayer.GetPlayerID().ToString(CultureInfo.InvariantCulture);
        foreach (Recovery recovery in new List<Recovery>(outcomes.Values))
        {
            if (!recovery.State.TryDispatch(CruciblePlugin.Session.WorldId, actor, clock.Elapsed.TotalSeconds))
                continue;
            FinishRequest finish = new FinishRequest
            {
                Trade = recovery.Request,
                Success = recovery.State.Outcome.Value
            };
            try
            {
                Observe(CruciblePlugin.RequestClient.InvokeAsync<FinishRequest, bool>(FinishOperation, finish,
                    CancellationToken.None), result =>
                {
                    bool acknowledged = Acknowledged(result, recovery);
                    recovery.State.Reply(acknowledged);
                    // Same rule as in RequestRecovery: a phase-2 entry closes only after its
                    // marker is saved.
                    if (acknowledged) { if (recovery.Journal.Phase != 2 || recovery.CharacterSaved) CloseAcknowledgedJournal(recovery); }
                });
            }
            catch (Exception failure)
            {
                recovery.State.Reply(false);
                Plugin.Log?.Warning("Trade outcome transport unavailable; retry retained for receipt " +
                                    recovery.Request.Token + "; " + failure.GetType().Name);
            }
        }
    }

    private static ZDO TraderZdo(TradeRequest request)
    {
        return ZDOMan.instance?.GetZDO(new ZDOID(request.TraderUser, request.TraderId));
    }

    /// <summary>
    /// A successful reply counts. So does "ReceiptExpired" unless the entry is in phase 1, or in
    /// phase 2 without a saved marker. For example, a phase-3 failure met with ReceiptExpired is
    /// acknowledged, but a phase-1 entry is not.
    /// </summary>
    private static bool Acknowledged(OperationResult<bool> result, Recovery recovery)
    {
        return result != null &&
            (result.State == OperationState.Success && result.Reply ||
             result.Code == "ReceiptExpired" && recovery.Journal.Phase != 1 &&
             (recovery.Journal.Phase != 2 || recovery.CharacterSaved));
    }

    /// <summary>
    /// Removes the journal entry and the retained state, then prunes. The marker is no longer
    /// journal-open, so it becomes subject to the normal retention rules.
    /// </summary>
    private static void CloseAcknowledgedJournal(Recovery recovery)
    {
        journal.Remove(recovery.Request.Token, recovery.CharacterSaved);
        outcomes.Remove(recovery.Request.Token);
        if (Player.m_localPlayer != null) PruneReceiptMarkers(Player.m_localPlayer, true);
    }

    /// <summary>
    /// Any exception while reconciling marks the journal failed, which blocks trading until
    /// restart.
    /// </summary>
    private static void ReconcileLoadedCharacter()
    {
        if (journalFailed) return;
        try { ReconcileCharacter(); }
        catch (Exception failure)
        {
            journalFailed = true;
            Plugin.Log?.Warning("Character recovery requires reconciliation; evidence retained: " +
                                failure.GetType().Name);
        }
    }

    private static void ReconcileCharacter()
    {
        Player player = Player.m_localPlayer;
        // Runs only for the character that CharacterLoaded received, so markers are judged against
        // the data actually loaded.
        if (player == null || player != loadedPlayer || !CruciblePlugin.IsReady) return;
        PruneWhenSessionChanges(player);
        string actor = player.GetPlayerID().ToString(CultureInfo.InvariantCulture);
        foreach (Recovery recovery in new List<Recovery>(outcomes.Values))
        {
            if (!recovery.Reopened || recovery.Journal.Actor != actor ||
                recovery.Journal.World != CruciblePlugin.Session.WorldId) continue;
            JournalEntry entry = recovery.Journal;
            // A phase-2 success counts as charged only if a marker for its token was present at
            // load, or saved since, and matches the request's fingerprint. Otherwise the entry
            // goes back to waiting for recovery.
            if (entry.Phase == 2)
            {
                bool charged = loadedMarkers.Contains(Marker(entry.Token)) &&
                               player.m_customData.TryGetValue(Marker(entry.Token), out string value) &&
                               MarkerMatches(value, recovery.Request);
                recovery.Reopened = false;
                if (!charged) { recovery.State.InventoryStarting(); continue; }
                recovery.CharacterSaved = charged; recovery.State.InventoryFinished(true);
            }
            recovery.Reopened = false;
            // The host records the reconciled outcome as local evidence, as Finish does.
            if (recovery.State.Outcome != null && ZNet.instance != null &&
                ZNet.instance.IsServer()) localEvidence[entry.Token] = recovery.State.Outcome.Value;
        }
    }

    private static void LoadJournal()
    {
        if (journalLoaded) return;
        // Set before reading, so a failed read is not retried. Entries added before a bad entry
        // stay in outcomes, while journalFailed blocks further use.
        journalLoaded = true;
        try
        {
            foreach (JournalEntry entry in journal.Read())
            {
                TradeRequest request = new TradeCodec().DecodeRequest(entry.Request);
                // Each entry's stored request must decode to its own token. A duplicate token also
                // fails, because Dictionary.Add throws.
                if (request.Token != entry.Token)
                    throw new InvalidDataException("Journal receipt mismatch");
                TradeRecovery state = new TradeRecovery(entry.World, entry.Actor);
                if (entry.Phase == 0 || entry.Phase == 3) state.InventoryFinished(false);
                else state.InventoryStarting();
                outcomes.Add(request.Token, new Recovery
                {
                    Request = request, State = state, Journal = entry, Reopened = true
                });
            }
        }
        catch (Exception failure)
        {
            journalFailed = true;
            Plugin.Log?.Warning("Trade recovery journal requires reconciliation: " + failure.GetType().Name);
        }
    }

    /// <summary>
    /// Host handler. It validates session, token, trader, quote and escrow, then reserves the price
    /// in the trader's ledger and saves a receipt for the token. Any refusal is logged and returned
    /// as a rejection reason.
    /// </summary>
    private static OperationExecution<bool> Reserve(AuthorityContext context, TradeRequest request)
    {
        if (!Plugin.Active || ZNet.instance == null || !ZNet.instance.IsServer() ||
            request.Epoch != context.Session.SessionId || !Guid.TryParseExact(request.Token, "N", out Guid _)) return Reject(request, "InvalidSession");
        ZDO zdo = TraderZdo(request);
        Trader trader = zdo == null ? null : ZNetScene.instance?.GetPrefab(zdo.GetPrefab())?.GetComponent<Trader>();
        if (trader == null) return Reject(request, "TraderUnavailable");
        if (!TraderAuthority.TryValidate(zdo, out _)) return Reject(request, "TraderUnavailable");
        if (AuthorityReceipt.Read(zdo, request.Token) != null) return Reject(request, "AlreadyReserved");
        if (!TradeQuoteValidation.TryValidate(context, request, trader, zdo, out long price, out string reason))
            return Reject(request, reason);
        if (!TradeFeatures.CanCapture(request, trader, zdo)) return Reject(request, "EscrowUnavailable");
        // A local selling store trade with an inventory snapshot must match the host's inventory.
        if (context.IsLocal && request.Service == TradeService.Store && !request.Buy &&
            request.Snapshot.Length > 0 && !TradeEvidence.MatchesInventory(request, true))
            return Reject(request, "InventoryEvidenceMismatch");
        PurseLedger ledger = Purses.ReadLedger(zdo, Purses.Balance(trader, zdo));
        // The ledger's previous entry is finalized and rotated for this session before the new
        // reservation is attempted.
        AuthorityReceipt.FinalizePrevious(zdo, ledger);
        AuthorityReceipt.Rotate(zdo, ledger, context.Session.SessionId);
        if (ledger.Actor == context.ActorId && ledger.Token == request.Token && ledger.Epoch == request.Epoch)
            return Reject(request, "AlreadyReserved");
        string fingerprint = TradeCodec.Fingerprint(request);
        if (!ledger.Reserve(context.ActorId, request.Token, request.Epoch, fingerprint, price, out reason))
        {
            if (ledger.Pending)
                Plugin.Log?.Warning("Trader awaits inventory recovery: receipt " + ledger.Token +
                                    "; actor " + ledger.Actor);
            return Reject(request, reason);
        }
        // Marked only after every validation has passed, right before the receipt and ledger are
        // written.
        context.MarkDecisionMade();
        new AuthorityReceipt { Actor = context.ActorId, Fingerprint = fingerprint, Epoch = request.Epoch }
            .Save(zdo, request.Token);
        Purses.WriteLedger(zdo, ledger);
        if (request.Service == TradeService.Buyback)
            TradeFeatures.ReserveBuyback(context.ActorId, request, zdo);
        return OperationExecution<bool>.Success(true);
    }

    /// <summary>
    /// Carriage returns and line feeds in the prefab and token become spaces, so each rejection
    /// logs as one line.
    /// </summary>
    private static OperationExecution<bool> Reject(TradeRequest request, string reason)
    {
        string prefab = request.Prefab.Replace('\r', ' ').Replace('\n', ' ');
        string token = request.Token.Replace('\r', ' ').Replace('\n', ' ');
        Plugin.Log?.Warning("Trade quote rejected: " + reason + "; prefab " + prefab + "; receipt " + token);
        return OperationExecution<bool>.Rejected(reason);
    }

    /// <summary>
    /// Host handler that applies a reported outcome once, using the stored receipt state. Repeats
    /// of an applied receipt succeed without changing anything if they agree with it.
    /// </summary>
    private static OperationExecution<bool> Complete(AuthorityContext context, FinishRequest request)
    {
        if (!Plugin.Active || ZNet.instance == null || !ZNet.instance.IsServer())
            return OperationExecution<bool>.Rejected("AuthorityUnavailable");
        ZDO zdo = TraderZdo(request.Trade);
        if (zdo == null) return OperationExecution<bool>.Rejected("TraderUnavailable");
        AuthorityReceipt receipt = AuthorityReceipt.Read(zdo, request.Trade.Token);
        // A missing receipt from an older session is reported as ReceiptExpired, which
        // Acknowledged may accept.
        if (receipt == null && request.Trade.Epoch != context.Session.SessionId)
            return OperationExecution<bool>.Rejected("ReceiptExpired");
        if (receipt == null || receipt.Actor != context.ActorId ||
            receipt.Fingerprint != TradeCodec.Fingerprint(request.Trade))
            return OperationExecution<bool>.Rejected("ReceiptMismatch");
        // An applied success without CharacterConsumed, or any outcome that contradicts the stored
        // one, is a mismatch.
        if (receipt.Applied)
        {
            if ((receipt.State is 1 or 5) && !receipt.CharacterConsumed ||
                (receipt.State is 1 or 2 or 5 or 6) &&
                request.Success != (receipt.State is 1 or 5)) return OperationExecution<bool>.Rejected("ReceiptMismatch");
            return OperationExecution<bool>.Success(true);
        }
        PurseLedger ledger = Purses.ReadLedger(zdo, 0);
        if (!TradeCodec.MatchesReceipt(ledger, request.Trade))
            return OperationExecution<bool>.Rejected("ReceiptMismatch");
        // A local caller's report is proven only by matching host evidence from Finish or
        // reconciliation.
        bool local = context.IsLocal && localEvidence.TryGetValue(request.Trade.Token, out bool proof) && proof == request.Success;
        context.MarkDecisionMade();
        // A quarantined ledger closes the receipt as state 4 without moving any funds.
        if (ledger.Quarantined)
        {
            receipt.State = 4;
            receipt.Applied = true;
            receipt.Save(zdo, request.Trade.Token);
            return OperationExecution<bool>.Success(true);
        }
        // Unproven reports take the reported path (states 5 and 6) through FinishReported. A local
        // caller without evidence is refused here unless its report was already recorded.
        if (receipt.State == 5 || receipt.State == 6 || (!local && receipt.State != 1 && receipt.State != 2))
        {
            if (context.IsLocal && receipt.State != 5 && receipt.State != 6)
                return OperationExecution<bool>.Rejected("InventoryEvidenceMismatch");
            if ((receipt.State is 5 or 6) && request.Success != (receipt.State == 5))
                return OperationExecution<bool>.Rejected("ReceiptMismatch");
            // The reported state is saved before the ledger update, so a retry after a ledger
            // failure sees the same outcome.
            receipt.State = request.Success ? (byte)5 : (byte)6;
            receipt.CharacterConsumed |= request.Success;
            receipt.Save(zdo, request.Trade.Token);
            if (!ledger.FinishReported(context.ActorId, request.Trade.Token,
                    request.Trade.Epoch, request.Success))
                return OperationExecution<bool>.Rejected("ReceiptMismatch");
            Purses.WriteLedger(zdo, ledger);
            receipt.Applied = true;
            receipt.Save(zdo, request.Trade.Token);
            return OperationExecution<bool>.Success(true);
        }
        // Only the first proven outcome is written. From then on authorizedSuccess comes from the
        // stored state, not from the request.
        if (receipt.State != 1 && receipt.State != 2)
        {
            receipt.State = request.Success ? (byte)1 : (byte)2;
            receipt.CharacterConsumed |= request.Success;
            receipt.Save(zdo, request.Trade.Token);
        }
        bool authorizedSuccess = receipt.State == 1;
        if (!ledger.Finish(context.ActorId, request.Trade.Token,
                request.Trade.Epoch, authorizedSuccess, true))
            return OperationExecution<bool>.Rejected("ReceiptMismatch");
        TradeFeatures.Finish(context.ActorId, request.Trade, authorizedSuccess, zdo, true);
        Purses.WriteLedger(zdo, ledger);
        receipt.Applied = true;
        receipt.Save(zdo, request.Trade.Token);
        // The local evidence is no longer needed once the receipt is applied.
        localEvidence.Remove(request.Trade.Token);
        return OperationExecution<bool>.Success(true);
    }

    /// <summary>
    /// Observations dropped here never call back. Retained entries are suspended rather than
    /// removed, so they resume after the next load.
    /// </summary>
    internal static void Shutdown()
    {
        recovering = false;
        prunedSession = "";
        pruneSaveFailed = false;
        observations.Clear();
        foreach (Recovery recovery in outcomes.Values) recovery.State.Suspend();
        foreach (IDisposable registration in registrations) registration.Dispose();
        registrations.Clear();
    }

    /// <summary>
    /// Client-side state for one retained trade. Reopened means it still needs reconciling against
    /// the loaded character. CharacterSaved means its success marker is known to be on the
    /// character.
    /// </summary>
    private sealed class Recovery
    {
        internal TradeRequest Request;
        internal TradeRecovery State;
        internal JournalEntry Journal;
        internal bool Reopened;
        internal bool CharacterSaved;
    }
}
