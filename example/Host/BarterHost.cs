/*
 * Drives a play session from typed commands. Start points the config folder at the data folder,
 * loads the plug-in classes through the Chainloader, runs one frame and then boots the world. Do
 * splits each line, lets Act carry out the action against the game singletons, then steps five
 * frames and appends any new HUD messages and any exceptions Unity logged meanwhile. The seen
 * counter and the errors list carry state from one Do to the next. Logged fills errors from
 * Application.logMessageReceived, which Start subscribes and Stop unsubscribes. Screen prints a
 * text picture of the day, the open store, visible buttons, fields and texts, and the inventory.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using BepInEx;
using BepInEx.Bootstrap;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using ZalraRia.Cyribex.Crucible;
using ZalraRia.Cyribex.Crucible.UI;
using BarterPlugin = ZalraRia.Barter.Runtime.Plugin;

namespace ZalraRia.Barter.Host;

/// <summary>
/// The host's part, and no more: boots the stand-in world under one folder, loads Crucible and
/// Barter through the Chainloader, and turns typed player actions into what the game would do.
/// </summary>
public sealed class BarterHost
{
    private const string Help = "actions: talk [trader], leave, select <row>, buy, sell, click <button>, type <field> <text>, " +
        "pad <button>, hover <item>, give <item> [amount] [quality], key <global key>, morning, wait [frames], restart, screen, quit";
    private readonly string folder;
    private readonly Type[] extra;
    /// <summary>
    /// Texts of exceptions Unity logged since the last Do; Do prints and clears them, so each is
    /// reported once.
    /// </summary>
    private readonly List<string> errors = new List<string>();
    /// <summary>
    /// Index of the first HUD message not yet printed in MessageHud.instance.m_shown; Do moves it
    /// past everything it prints, and Start sets it back to 0 after booting.
    /// </summary>
    private int seen;

    /// <param name="extra">further plug-in classes to load beside Crucible and Barter</param>
    public BarterHost(string folder, params Type[] extra)
    {
        // Resolved once against the working directory, so the config path built from it in Start
        // stays absolute even if the working directory later changes.
        this.folder = Path.GetFullPath(folder);
        this.extra = extra;
    }

    /// <summary>Starts the game: plug-ins first (Awake, then Start on the first frame), then the world.</summary>
    public void Start()
    {
        // Subscribed before any plug-in loads, so exceptions thrown in Awake or in the first
        // frames are caught. Stop removes the handler; otherwise each restart would add another
        // one and every exception would be reported more than once.
        Application.logMessageReceived += Logged;
        // Must be set before Chainloader.Load, since each plug-in's constructor builds its
        // ConfigFile under Paths.ConfigPath.
        Paths.ConfigPath = Path.Combine(folder, "BepInEx", "config");
        Directory.CreateDirectory(Paths.ConfigPath);
        // Crucible's two hosts and Barter come first and the extra classes after, but Load
        // reorders them so that a plug-in's dependencies are created before it.
        Chainloader.Load(new[] { typeof(CrucibleHost), typeof(CrucibleUiHost), typeof(BarterPlugin) }.Concat(extra).ToArray());
        // This one frame runs the plug-ins' Start before the world exists.
        GameHost.Frame();
        GameHost.Boot(folder);
        seen = 0;
        Frames(5);
    }

    /// <summary>Quits the game: the world and character are saved, the plug-ins destroyed.</summary>
    public void Stop()
    {
        GameHost.Quit();
        Chainloader.Unload();
        StandIn.Reset();
        Application.logMessageReceived -= Logged;
    }

    private void Logged(string condition, string stackTrace, LogType type)
    {
        if (type == LogType.Exception) errors.Add(condition);
    }

    /// <summary>Runs one typed action, then a few frames, and returns what the screen shows of it.</summary>
    public string Do(string line)
    {
        // At most three words: the action, the argument, and the rest of the line with its inner
        // spaces. So "type note hello world" gives argument "note" and rest "hello world".
        string[] words = (line ?? "").Trim().Split(' ', 3, StringSplitOptions.RemoveEmptyEntries);
        if (words.Length == 0) return "";
        var output = new StringBuilder();
        // An exception from the action, such as int.Parse on "select x", becomes an "exception:"
        // line, and the frames below still run.
        try { Act(words, output); }
        catch (Exception error) { output.AppendLine("exception: " + error.GetType().Name + ": " + error.Message); }
        Frames(5);
        List<string> shown = MessageHud.instance.m_shown;
        // Prints only the messages shown since the last call. With seen at 3 and five messages
        // shown, messages 3 and 4 are printed and seen ends at 5.
        for (; seen < shown.Count; seen++) output.AppendLine("message: " + shown[seen]);
        foreach (string error in errors) output.AppendLine("exception: " + error);
        errors.Clear();
        return output.ToString();
    }

    /// <summary>What the player does; an exception is printed, as Unity logs it, and play goes on.</summary>
    private void Act(string[] words, StringBuilder output)
    {
        string argument = words.Length > 1 ? words[1] : "";
        string rest = words.Length > 2 ? words[2] : "";
        switch (words[0].ToLowerInvariant())
        {
            case "help": output.AppendLine(Help); break;
            case "talk":
                Trader trader = GameHost.Trader(argument.Length > 0 ? argument : "Haldor");
                if (trader == null) { output.AppendLine("no trader " + argument); break; }
                Player.m_localPlayer.transform.position = trader.transform.position + new Vector3(2f, 0f, 0f);
                trader.Interact();
                break;
            case "leave": StoreGui.instance.Hide(); break;
            case "select":
                StoreGui.instance.SelectItem(int.Parse(argument), false);
                break;
            case "buy": Press(StoreGui.instance.m_buyButton, output); break;
            case "sell": Press(StoreGui.instance.m_sellButton, output); break;
            case "click":
                // A name matching no shown button gives null, which Press reports as not there.
                Press(Shown<Button>().FirstOrDefault(button => button.gameObject.name == argument), output);
                break;
            case "type":
                TMP_InputField field = Shown<TMP_InputField>().FirstOrDefault(input => input.gameObject.name == argument);
                if (field == null) output.AppendLine("no field " + argument);
                else field.text = rest.Replace("\\n", "\n");
                break;
            // The button name is matched ignoring case; an unknown name throws, and Do prints the
            // exception.
            case "pad": CyribexInput.Press(Enum.Parse<PadButton>(argument, true)); break;
            case "hover":
                ItemDrop.ItemData hovered = Player.m_localPlayer.GetInventory().GetAllItems()
                    .FirstOrDefault(item => Utils.GetPrefabName(item.m_dropPrefab) == argument);
                output.AppendLine(hovered == null ? "no " + argument + " held" : hovered.GetTooltip());
                break;
            case "give":
                string[] counts = rest.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                // The rest of the line holds an optional amount and then a quality. "give Wood 20
                // 2" gives 20 at quality 2; "give Wood" gives 1 at quality 1.
                GameHost.Give(argument, counts.Length > 0 ? int.Parse(counts[0]) : 1, counts.Length > 1 ? int.Parse(counts[1]) : 1);
                break;
            case "key": ZoneSystem.instance.SetGlobalKey(argument); break;
            case "morning": EnvMan.instance.SkipToMorning(); break;
            case "wait": Frames(argument.Length > 0 ? int.Parse(argument) : 30); break;
            case "restart":
                // Stop then Start tears down and loads the plug-ins and world again in the same
                // folder; Start also resets seen.
                Stop();
                Start();
                output.AppendLine("started again");
                break;
            case "screen": Screen(output); break;
            default: output.AppendLine("unknown action; " + Help); break;
        }
    }

    private static void Frames(int count)
    {
        for (int frame = 0; frame < count; frame++) GameHost.Frame();
    }

    private static void Press(Button button, StringBuilder output)
    {
        // Covers both a button that was not found and one that StandIn.Click refuses.
        if (button == null || !StandIn.Click(button)) output.AppendLine("that button is not there or not usable");
    }

    private static IEnumerable<T> Shown<T>() where T : Component
        => StandIn.Objects.Where(item => item.activeInHierarchy).Select(item => item.GetComponent<T>()).Where(item => item != null);

    /// <summary>The texts and buttons now shown, the store's rows, the inventory and the day.</summary>
    private static void Screen(StringBuilder output)
    {
        output.AppendLine("day " + EnvMan.instance.GetCurrentDay());
        StoreGui store = StoreGui.instance;
        if (StoreGui.IsVisible())
        {
            output.AppendLine("store: " + store.m_trader.GetHoverName() + ", you hold " + store.m_coinText.text + " " +
                Localization.instance.Localize(store.m_coinPrefab.m_itemData.m_shared.m_name));
            for (int row = 0; row < store.m_itemList.Count; row++)
                output.AppendLine("  row " + row + (store.GetSelectedItemIndex() == row ? " > " : ": ") +
                    store.m_itemList[row].transform.Find("name").GetComponent<TMP_Text>().text + " for " +
                    store.m_itemList[row].transform.Find("price").GetComponent<TMP_Text>().text);
            output.AppendLine("  buy " + (store.m_buyButton.interactable ? "usable" : "off") + ", sell " +
                (store.m_sellButton.interactable ? "usable" : "off"));
        }
        // Objects inside store rows are skipped because their texts were already printed with the
        // rows above.
        foreach (GameObject item in StandIn.Objects.Where(item => item.activeInHierarchy && !InStoreRow(item)))
        {
            // The buy and sell buttons are left out here because the store lines already print
            // them; buttons without a parent are not listed.
            if (item.GetComponent<Button>() is Button button && button.transform.parent != null && item != store.m_buyButton.gameObject &&
                item != store.m_sellButton.gameObject)
                output.AppendLine("button " + item.name + ": " + (button.GetComponentInChildren<TMP_Text>()?.text ?? "") +
                    (button.interactable ? "" : " (off)"));
            else if (item.GetComponent<TMP_InputField>() is TMP_InputField input)
                output.AppendLine("field " + item.name + ": " + input.text);
            else if (item.GetComponent<TMP_Text>() is TMP_Text text && text.text.Length > 0 && item.GetComponentInParent<Button>() == null &&
                item.GetComponentInParent<TMP_InputField>() == null)
                output.AppendLine("text " + item.name + ": " + text.text);
        }
        // Each item prints as its prefab name and stack. " qN" is added only above quality 1, and
        // rounded durability over maximum only when the item uses durability, e.g. "Sword x1 q2
        // (150/150)".
        output.AppendLine("inventory: " + string.Join(", ", Player.m_localPlayer.GetInventory().GetAllItems().Select(item =>
            Utils.GetPrefabName(item.m_dropPrefab) + " x" + item.m_stack + (item.m_quality > 1 ? " q" + item.m_quality : "") +
            (item.m_shared.m_useDurability ? " (" + Mathf.RoundToInt(item.m_durability) + "/" + Mathf.RoundToInt(item.GetMaxDurability()) + ")" : ""))));
    }

    private static bool InStoreRow(GameObject item)
        => StoreGui.instance.m_itemList.Any(row => item.transform.IsChildOf(row.transform));
}
