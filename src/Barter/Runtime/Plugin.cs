/*
 * BepInEx entry point for Barter, wiring its trade modules into the game's lifecycle. Awake checks
 * that Crucible is ready, carries over legacy settings, registers the product, binds config and
 * text, and only then sets Ready. Start runs after plugin discovery: it decides whether to step
 * aside for another trader mod. If not, it initializes lists, policies, integrations, authority
 * and the list editor, and applies server patches, adding client patches only when UI is allowed.
 * Update ticks those modules each frame, or shows a step-aside notice once per session. Shutdown
 * is the shared teardown for failed setup and OnDestroy.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using BepInEx.Bootstrap;
using HarmonyLib;
using UnityEngine;
using Jotunn.Utils;
using ZalraRia.Cyribex.Crucible;
using ZalraRia.Barter.Lists;
using ZalraRia.Barter.Runtime.Hooks;

namespace ZalraRia.Barter.Runtime
{
    [BepInPlugin("com.cyribex.barter", "Barter", "0.1.4")]
    [BepInDependency("com.cyribex.crucible", "0.3.28")]
    [BepInDependency("com.cyribex.crucible.ui", "0.3.20")]
    [BepInDependency("com.jotunn.jotunn", "2.30.2")]
    [NetworkCompatibility(CompatibilityLevel.EveryoneMustHaveMod, VersionStrictness.Minor)]
    public sealed class Plugin : BepInEx.BaseUnityPlugin
    {
        public const string Guid = "com.cyribex.barter";
        public const string Name = "Barter";
        public const string Version = "0.1.4";
        public const string Family = "Hoard";
        /// <summary>
        /// Plugin GUID whose presence is reported when declaring the step-aside sources.
        /// </summary>
        internal const string SourceModGuid = "exampleauthor.TradersExtended";

        internal static BarterConfig Settings { get; private set; }
        internal static CyribexLog Log { get; private set; }
        public static bool Ready { get; private set; }
        public static bool SteppedAside { get; private set; }
        /// <summary>
        /// Session generation whose step-aside notice was already shown; -1 means none yet.
        /// </summary>
        private long noticedSession = -1;
        private ProductRegistration registration;
        private Harmony serverPatches;
        private Harmony clientPatches;
        private bool started;

        /// <summary>
        /// Patches that touch the store UI, applied only on processes that allow UI.
        /// </summary>
        private static readonly Type[] ClientPatches =
        {
            typeof(Trader_GetAvailableItems_Lists),
            typeof(StoreGui_Show_Barter),
            typeof(StoreGui_Hide_Barter),
            typeof(StoreGui_Update_Barter),
            typeof(StoreGui_FillList_Barter),
            typeof(StoreGui_CanAfford_Barter),
            typeof(StoreGui_BuySelectedItem_Barter),
            typeof(StoreGui_GetSelectedItemIndex_Barter),
            typeof(StoreGui_UpdateSellButton_Barter),
            typeof(StoreGui_SellItem_Barter),
            typeof(Inventory_Changed_Barter),
            typeof(PriceTips),
            typeof(Player_Load_BarterRecovery)
        };

        /// <summary>
        /// True only when setup finished, the plugin did not step aside, and the authority reports
        /// the product active.
        /// </summary>
        private static bool SessionEnabled
            => Ready && !SteppedAside
               && CyribexAuthority.ProductActive(Guid, out _);
        /// <summary>The active trade stack: session singletons, config-backed lists and policies.</summary>
        public static bool Active => SessionEnabled && TradeLists.Ready && TraderPolicies.Ready;
        /// <summary>True on a session where the patches run but list or policy loading awaited data.</summary>
        internal static bool AwaitingRules => SessionEnabled && (!TradeLists.Ready || !TraderPolicies.Ready);
        /// <summary>
        /// Captured once in Awake from CyribexHeadless and not re-read later.
        /// </summary>
        public static bool AllowsUi { get; private set; }

        private void Awake()
        {
            Log = CyribexLog.For(Logger, Name);
            try
            {
                // Throwing here routes into the catch, whose Shutdown leaves Ready false.
                if (!ZalraRia.Cyribex.Crucible.Plugin.IsReady)
                    throw new InvalidOperationException("Required Crucible is not ready");
                // Runs before Register and Bind, so the bound settings read any migrated values.
                CarryOverLegacySettings();
                registration = ZalraRia.Cyribex.Crucible.Plugin.Services.Register(new ProductMetadata(
                    Guid, Name, new Version(Version), new Version(0, 1), new Version(0, 1),
                    MultiplayerPolicy.EveryoneMustHaveMod, Family));
                AllowsUi = CyribexHeadless.AllowsUi;
                Settings = BarterConfig.Bind(Config, Log);
                BarterText.Initialize(Info.Metadata, Logger);
                Ready = true;
                Log.Info(AllowsUi
                    ? "Barter registered; trader modules start after plugin discovery."
                    : "Barter registered on a headless process; no UI is created.");
            }
            catch (Exception exception)
            {
                Shutdown();
                Log.Error("Barter initialization rejected: " + exception);
            }
        }

        /// <summary>
        /// Reads the settings-only file left by an older release once, when this session has no
        /// file of its own.
        /// </summary>
        private void CarryOverLegacySettings()
        {
            // Uses the config file's own directory, falling back to the BepInEx config path when
            // it has none.
            string directory = System.IO.Path.GetDirectoryName(Config.ConfigFilePath)
                               ?? Paths.ConfigPath;
            string legacy = "com.zalraria.barter.cfg";
            LegacyFileResult outcome = LegacyFileMigration.PrepareSettings(
                directory, legacy, System.IO.Path.GetFileName(Config.ConfigFilePath));
            if (outcome.Outcome == LegacyFileOutcome.Migrated)
            {
                // Reloads so the in-memory config reflects the file that was just carried over.
                Config.Reload();
                Log.Info("Settings carried over from " + legacy
                         + (outcome.Backup != null
                             ? "; the old file is kept as " + System.IO.Path.GetFileName(outcome.Backup) + "."
                             : ". " + outcome.Problem));
            }
            else if (outcome.Outcome == LegacyFileOutcome.KeptNew)
            {
                Log.Info(legacy + " was left untouched because "
                         + System.IO.Path.GetFileName(Config.ConfigFilePath) + " already exists.");
            }
        }

        private void Start()
        {
            // Nothing starts if Awake failed or Shutdown already ran.
            if (!Ready || Settings == null || registration == null || Log == null)
                return;
            try
            {
                SteppedAside = DeclareAndYield();
                if (!SteppedAside)
                {
                    TradeLists.Initialize(Config, Log);
                    TraderPolicies.Initialize(Config);
                    OptionalTradeIntegrations.Initialize();
                    TradeAuthority.Initialize(registration);
                    ListEditor.Initialize(registration);
                    // Any change to lists, policies or settings resets cached offers and refreshes
                    // the store UI.
                    TradeLists.Changed += RulesChanged;
                    TraderPolicies.Changed += RulesChanged;
                    Settings.Changed += SettingsChanged;

                    // Separate Harmony ids let client and server patches be removed independently
                    // in Shutdown.
                    serverPatches = new Harmony(Guid + ".server");
                    serverPatches.CreateClassProcessor(typeof(EnvMan_UpdateTriggers_Refill)).Patch();
                    Type[] serverOnly =
                    {
                        typeof(ZDO_Deserialize_BarterTrader),
                        typeof(ZNetScene_RPC_SpawnObject_BarterTrader),
                        typeof(ZNet_ServerLoadWorld_BarterTraders),
                        typeof(ZNetView_Awake_BarterTrader),
                        typeof(ZDO_SetOwner_BarterTrader),
                        typeof(ZDO_SetOwnerInternal_BarterTrader)
                    };
                    foreach (Type type in serverOnly)
                        serverPatches.CreateClassProcessor(type).Patch();

                    if (AllowsUi)
                    {
                        clientPatches = new Harmony(Guid + ".client");
                        foreach (Type type in ClientPatches)
                            clientPatches.CreateClassProcessor(type).Patch();
                    }
                }

                // Set even after stepping aside, so Update still reaches the notice.
                started = true;
            }
            catch (Exception exception)
            {
                // Logs only the exception type and message, then tears everything down.
                Log.Error("Barter modules rejected: " + exception.GetType().Name + ": " + exception.Message);
                Shutdown();
            }
        }

        private void Update()
        {
            // Text ticks even before Start completes, as long as Awake succeeded.
            if (!Ready) return;
            BarterText.Tick();
            if (!started) return;
            if (SteppedAside)
            {
                NoticeStepAside();
                return;
            }
            TradeLists.Tick();
            TraderPolicies.Tick();
            TradeAuthority.Tick();
            ListEditor.Tick();
            if (AllowsUi) ListEditorWindow.HandleInput();
        }

        private static void SettingsChanged(object sender, EventArgs args) => RulesChanged();

        private static void RulesChanged()
        {
            TradeOffers.Reset();
            if (AllowsUi) StoreUi.RulesChanged();
        }

        private void NoticeStepAside()
        {
            // Waits until the message HUD exists and shows the notice only once per session
            // generation.
            if (!AllowsUi || MessageHud.instance == null || noticedSession == ZalraRia.Cyribex.Crucible.Plugin.Session.Generation)
                return;
            noticedSession = ZalraRia.Cyribex.Crucible.Plugin.Session.Generation;
            IReadOnlyList<SourceMod> present = CyribexStepAside.Decide(Guid).Present;
            MessageHud.instance.ShowMessage(
                MessageHud.MessageType.Center,
                BarterText.Format("step_aside", string.Join(", ", present.Select(source => source.Name))),
                0, null, false, true);
        }

        private static bool DeclareAndYield()
        {
            // Declares only if nothing is declared for this GUID yet; the source list names the
            // other trader mod only when it is loaded.
            if (!ZalraRia.Cyribex.Crucible.Plugin.Services.StepAside.Declared(Guid).Any())
            {
                var sources = new List<SourceMod>();
                if (Chainloader.PluginInfos.TryGetValue(SourceModGuid, out PluginInfo source))
                    sources.Add(new SourceMod(source.Metadata.GUID, "Traders Extended"));
                CyribexStepAside.Declare(Guid, Name, sources);
            }
            return CyribexStepAside.ShouldYield(Guid);
        }

        private void OnDestroy() => Shutdown();

        private void Shutdown()
        {
            // Clearing Ready first turns off Active and every gate that depends on it before
            // teardown proceeds.
            Ready = false;
            started = false;
            noticedSession = -1;
            // Each unpatch runs in its own try so one failure does not keep the other patches
            // applied.
            try { clientPatches?.UnpatchSelf(); } catch (Exception exception) { Log?.Warning("Barter teardown (client patches): " + exception.GetType().Name); }
            try { serverPatches?.UnpatchSelf(); } catch (Exception exception) { Log?.Warning("Barter teardown (server patches): " + exception.GetType().Name); }
            clientPatches = serverPatches = null;
            if (Settings != null) Settings.Changed -= SettingsChanged;
            TradeLists.Changed -= RulesChanged;
            TraderPolicies.Changed -= RulesChanged;
            // Each module's teardown runs in its own try, in this order, so a throwing step does
            // not skip the rest.
            Action[] bindings = { TradeAuthority.Shutdown, BuyService.ResetPending, SellService.ResetPending, TraderServiceExchange.ResetPending, StoreUi.Dispose, ListEditor.Shutdown, OptionalTradeIntegrations.Shutdown, TraderPolicies.Shutdown, TradeLists.Shutdown, TradeOffers.Reset, BarterText.Shutdown };
            foreach (Action binding in bindings)
                try { binding(); } catch (Exception exception) { Log?.Warning("Barter teardown: " + exception.GetType().Name); }
            Settings?.Shutdown();
            Settings = null;
            registration?.Dispose();
            registration = null;
            // Cleared last, so a later Start decides afresh.
            SteppedAside = false;
        }

    }
}
