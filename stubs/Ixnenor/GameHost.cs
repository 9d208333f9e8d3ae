// Stand-in for the game's own startup and content: GameHost boots a small world on this one host (item prefabs,
// the trader Haldor, the server, a store window, a local player with a character file), saves it and quits.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public static class GameHost
{
    static Transform prefabs;

    /// <summary>The live trader of that prefab name (Haldor by default).</summary>
    public static Trader Trader(string prefab = "Haldor")
        => UnityEngine.Object.FindObjectsOfType<Trader>().FirstOrDefault(t => Utils.GetPrefabName(t.gameObject) == prefab);

    /// <summary>Gives the local player amount of an ObjectDB item.</summary>
    public static ItemDrop.ItemData Give(string prefab, int amount, int quality = 1)
        => Player.m_localPlayer.GetInventory().AddItem(prefab, amount, quality, 0, 0L, "");

    /// <summary>Runs one frame: Start/Update on every active behaviour.</summary>
    public static void Frame(float seconds = 1f / 30f) => StandIn.Frame(seconds);

    /// <summary>Starts the game on this host with its save data under folder (worlds_local, characters).</summary>
    public static void Boot(string folder)
    {
        if (ZNet.instance) throw new InvalidOperationException("The game is already running; Quit first.");
        Utils.SaveDataPath = Path.GetFullPath(folder);
        AddWords();
        var holder = new GameObject("_Prefabs");
        holder.SetActive(false);
        prefabs = holder.transform;

        var main = new GameObject("_GameMain");
        ZNet net = main.AddComponent<ZNet>();
        ZNet.World = World.LoadOrCreate("Dedicated");
        if (!File.Exists(ZNet.World.GetMetaPath())) ZNet.World.SaveMeta();
        ZNetScene scene = main.AddComponent<ZNetScene>();
        ObjectDB db = main.AddComponent<ObjectDB>();
        main.AddComponent<ZoneSystem>();
        EnvMan env = main.AddComponent<EnvMan>();
        Game game = main.AddComponent<Game>();

        ItemDrop coins = Item("Coins", "$item_coins", 0, 999);
        foreach (ItemDrop item in new[]
        {
            coins, Item("Amber", "$item_amber", 5, 20), Item("AmberPearl", "$item_amberpearl", 10, 50), Item("Ruby", "$item_ruby", 20, 50),
            Item("Wood", "$item_wood", 0, 50), Item("Resin", "$item_resin", 0, 50), Item("LeatherScraps", "$item_leatherscraps", 0, 50),
            Weapon("SwordIron", "$item_sword_iron")
        })
        {
            db.m_items.Add(item.gameObject);
            scene.AddPrefab(item.gameObject);
        }
        scene.AddPrefab(Haldor(db));

        BuildGui(coins);

        net.SetNetTime(1.5 * env.m_dayLengthSec);
        net.ServerLoadWorld();
        int haldor = "Haldor".GetStableHashCode();
        bool saved = ZDOMan.instance.m_objectsByID.Values.Any(z => z.GetPrefab() == haldor);
        foreach (ZDO zdo in ZDOMan.instance.m_objectsByID.Values.ToArray())
            if (scene.GetPrefab(zdo.GetPrefab()) is GameObject prefab && prefab.GetComponent<ZNetView>()) scene.CreateObject(zdo);
        if (!saved) UnityEngine.Object.Instantiate(scene.GetPrefab(haldor), Vector3.zero, Quaternion.identity);

        var playerObject = new GameObject("Player");
        playerObject.transform.position = new Vector3(2f, 0f, 0f);
        Player player = playerObject.AddComponent<Player>();
        Player.m_localPlayer = player;
        var profile = new PlayerProfile("Viking");
        game.m_playerProfile = profile;
        if (!profile.Load())
        {
            Inventory inventory = player.GetInventory();
            inventory.AddItem("Coins", 200, 1, 0, 0L, "");
            inventory.AddItem("Amber", 10, 1, 0, 0L, "");
            ItemDrop.ItemData sword = inventory.AddItem("SwordIron", 1, 1, 0, 0L, "");
            sword.m_durability = sword.GetMaxDurability() / 2f;
            profile.SavePlayerData(player);
            profile.Save();
        }
        profile.LoadPlayerData(player);
    }

    /// <summary>Writes the world (objects, day and time, global keys) and the character.</summary>
    public static void Save()
    {
        ZNet.instance.SaveWorld();
        PlayerProfile profile = Game.instance.GetPlayerProfile();
        if (Player.m_localPlayer) profile.SavePlayerData(Player.m_localPlayer);
        profile.Save();
    }

    /// <summary>Saves, then leaves the scene: every object not marked DontDestroyOnLoad is destroyed, static instances clear.</summary>
    public static void Quit()
    {
        if (ZNet.instance) Save();
        StandIn.UnloadScene();
        ZNetView.m_initZDO = null;
        Player.m_localPlayer = null;
        Localization.Reset();
    }

    static GameObject Prefab(string name)
    {
        var go = new GameObject(name);
        go.transform.SetParent(prefabs, false);
        return go;
    }

    static ItemDrop Item(string name, string token, int value, int stack)
    {
        ItemDrop drop = Prefab(name).AddComponent<ItemDrop>();
        ItemDrop.ItemData.SharedData shared = drop.m_itemData.m_shared;
        shared.m_name = token;
        shared.m_description = token + "_description";
        shared.m_value = value;
        shared.m_maxStackSize = stack;
        shared.m_icons = new[] { new Sprite(name) };
        return drop;
    }

    static ItemDrop Weapon(string name, string token)
    {
        ItemDrop drop = Item(name, token, 0, 1);
        ItemDrop.ItemData.SharedData shared = drop.m_itemData.m_shared;
        shared.m_itemType = ItemDrop.ItemData.ItemType.OneHandedWeapon;
        shared.m_maxQuality = 4;
        shared.m_useDurability = shared.m_canBeReparied = true;
        shared.m_maxDurability = 200f;
        shared.m_durabilityPerLevel = 50f;
        drop.m_itemData.m_durability = 200f;
        return drop;
    }

    static GameObject Haldor(ObjectDB db)
    {
        GameObject go = Prefab("Haldor");
        go.AddComponent<ZNetView>().m_persistent = true;
        Trader trader = go.AddComponent<Trader>();
        trader.m_name = "$npc_haldor";
        Trader.TradeItem Ware(string item, int stack, int price, string key = "") => new Trader.TradeItem
        {
            m_prefab = db.GetItemPrefab(item).GetComponent<ItemDrop>(), m_stack = stack, m_price = price, m_requiredGlobalKey = key
        };
        trader.m_items.Add(Ware("Resin", 10, 20));
        trader.m_items.Add(Ware("LeatherScraps", 20, 30));
        trader.m_items.Add(Ware("AmberPearl", 1, 100, "defeated_eikthyr"));
        return go;
    }

    static void AddWords()
    {
        Localization words = Localization.instance;
        foreach (var (key, value) in new[]
        {
            ("item_coins", "Coins"), ("item_amber", "Amber"), ("item_amberpearl", "Amber pearl"), ("item_ruby", "Ruby"),
            ("item_wood", "Wood"), ("item_resin", "Resin"), ("item_leatherscraps", "Leather scraps"), ("item_sword_iron", "Iron sword"),
            ("npc_haldor", "Haldor"), ("msg_sold", "Sold $1 for $2 coins"), ("msg_added", "Added"),
            ("item_value", "Value"), ("item_durability", "Durability"), ("item_quality", "Quality")
        })
        {
            words.AddWord(key, value);
            if (key.StartsWith("item_") && key != "item_value" && key != "item_durability" && key != "item_quality")
                words.AddWord(key + "_description", "A piece of " + value.ToLowerInvariant() + ".");
        }
    }

    static RectTransform Rect(string name, Transform parent, Vector2 anchorMin, Vector2 anchorMax, Vector2 pivot, Vector2 position, Vector2 size)
    {
        var go = new GameObject(name);
        go.transform.SetParent(parent, false);
        RectTransform rect = go.AddComponent<RectTransform>();
        rect.anchorMin = anchorMin; rect.anchorMax = anchorMax; rect.pivot = pivot;
        rect.anchoredPosition = position; rect.sizeDelta = size;
        return rect;
    }
    static T Text<T>(string name, Transform parent, Vector2 position, Vector2 size, string text = "") where T : TMP_Text
    {
        T label = Rect(name, parent, new Vector2(0, 1), new Vector2(0, 1), new Vector2(0, 1), position, size).gameObject.AddComponent<T>();
        label.text = text;
        return label;
    }
    static Button ButtonAt(string name, Transform parent, Vector2 position, string text)
    {
        RectTransform rect = Rect(name, parent, new Vector2(.5f, 0), new Vector2(.5f, 0), new Vector2(.5f, 0), position, new Vector2(200, 48));
        rect.gameObject.AddComponent<Image>();
        Text<TextMeshProUGUI>("Text", rect, Vector2.zero, new Vector2(200, 48), text);
        return rect.gameObject.AddComponent<Button>();
    }

    /// <summary>A screen-size root canvas with MessageHud, the EventSystem and the store: a 560x640 centered frame, its list, and buy/sell buttons.</summary>
    static void BuildGui(ItemDrop coins)
    {
        var gui = new GameObject("GUI");
        gui.AddComponent<RectTransform>();
        gui.AddComponent<Canvas>();
        gui.AddComponent<MessageHud>();
        gui.AddComponent<UnityEngine.EventSystems.EventSystem>();

        RectTransform store = Rect("Store", gui.transform, Vector2.zero, Vector2.one, new Vector2(.5f, .5f), Vector2.zero, Vector2.zero);
        store.gameObject.SetActive(false);
        RectTransform frame = Rect("StoreFrame", store, new Vector2(.5f, .5f), new Vector2(.5f, .5f), new Vector2(.5f, .5f), Vector2.zero, new Vector2(560, 640));
        frame.gameObject.AddComponent<Image>();
        frame.gameObject.SetActive(false);
        Text<TextMeshProUGUI>("topic", frame, new Vector2(20, -10), new Vector2(520, 40), Localization.instance.Localize("$npc_haldor"));
        RectTransform list = Rect("ItemList", frame, new Vector2(0, 1), new Vector2(1, 1), new Vector2(.5f, 1), new Vector2(0, -60), new Vector2(-40, 400));
        TMP_Text coinText = Text<TextMeshProUGUI>("coins", frame, new Vector2(60, -480), new Vector2(200, 40));
        Rect("coin icon", frame, new Vector2(0, 1), new Vector2(0, 1), new Vector2(0, 1), new Vector2(20, -480), new Vector2(32, 32)).gameObject.AddComponent<Image>().sprite = coins.m_itemData.GetIcon();

        GameObject row = Rect("ItemElement", prefabs, new Vector2(0, 1), new Vector2(1, 1), new Vector2(.5f, 1), Vector2.zero, new Vector2(0, 60)).gameObject;
        row.AddComponent<Image>();
        row.AddComponent<Button>();
        Rect("selected", row.transform, Vector2.zero, Vector2.one, new Vector2(.5f, .5f), Vector2.zero, Vector2.zero).gameObject.AddComponent<Image>();
        Rect("icon", row.transform, new Vector2(0, 1), new Vector2(0, 1), new Vector2(0, 1), new Vector2(6, -6), new Vector2(48, 48)).gameObject.AddComponent<Image>();
        Text<TextMeshProUGUI>("name", row.transform, new Vector2(60, -10), new Vector2(300, 40));
        Rect("coin icon", row.transform, new Vector2(0, 1), new Vector2(0, 1), new Vector2(0, 1), new Vector2(380, -14), new Vector2(32, 32)).gameObject.AddComponent<Image>().sprite = coins.m_itemData.GetIcon();
        Text<TextMeshProUGUI>("price", row.transform, new Vector2(420, -10), new Vector2(100, 40));

        StoreGui storeGui = store.gameObject.AddComponent<StoreGui>();
        storeGui.m_rootPanel = frame.gameObject;
        storeGui.m_listRoot = list;
        storeGui.m_listElement = row;
        storeGui.m_coinText = coinText;
        storeGui.m_coinPrefab = coins;
        storeGui.m_buyButton = ButtonAt("BuyButton", frame, new Vector2(-110, 20), "Buy");
        storeGui.m_sellButton = ButtonAt("SellButton", frame, new Vector2(110, 20), "Sell");
        store.gameObject.SetActive(true);
    }
}
