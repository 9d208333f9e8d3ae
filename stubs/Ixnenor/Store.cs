// Stand-in for the game's trader and its store window: Trader (wares, GetAvailableItems) and StoreGui
// (rows, selection, buy/sell buttons) with plain vanilla bodies that Barter's Harmony patches wrap.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class Trader : MonoBehaviour
{
    public class TradeItem
    {
        public ItemDrop m_prefab;
        public int m_stack = 1;
        public int m_price = 100;
        public string m_requiredGlobalKey = "";
        public Sprite m_icon;
        public string m_name = "";
        public string m_tooltip = "";
        public string m_buyKey = "";
        public string m_incrementKey = "";
        public int m_incrementAmount;
        public EffectList m_buyPlayerEffects = new EffectList();
        public bool m_levelUpEffect;
    }

    public string m_name = "Trader";
    public List<TradeItem> m_items = new List<TradeItem>();
    public int m_bought, m_sold;

    /// <summary>Wares whose required global key is empty or set.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public List<TradeItem> GetAvailableItems()
    {
        var list = new List<TradeItem>();
        foreach (TradeItem item in m_items)
            if (string.IsNullOrEmpty(item.m_requiredGlobalKey) || (ZoneSystem.instance && ZoneSystem.instance.GetGlobalKey(item.m_requiredGlobalKey)))
                list.Add(item);
        return list;
    }
    /// <summary>
    /// OnBought and OnSold only count calls here; the game's trader also speaks a line and plays
    /// its buy or sell effect.
    /// </summary>
    public void OnBought(TradeItem item) => m_bought++;
    public void OnSold() => m_sold++;
    public string GetHoverName() => Localization.instance.Localize(m_name);
    /// <summary>Talking to the trader opens the store.</summary>
    public bool Interact() { if (StoreGui.instance) StoreGui.instance.Show(this); return true; }
}

public class StoreGui : MonoBehaviour
{
    public static StoreGui instance { get; private set; }
    public GameObject m_rootPanel;
    public Button m_buyButton, m_sellButton;
    public RectTransform m_listRoot;
    public GameObject m_listElement;
    public TMP_Text m_coinText;
    public EffectList m_buyEffects = new EffectList(), m_sellEffects = new EffectList();
    public float m_hideDistance = 5f;
    public float m_itemSpacing = 64f;
    public float m_itemlistBaseSize = 400f;
    public ItemDrop m_coinPrefab;
    public List<GameObject> m_itemList = new List<GameObject>();
    public Trader.TradeItem m_selectedItem;
    public Trader m_trader;

    void Awake()
    {
        instance = this;
        m_buyButton.onClick.AddListener(OnBuyItem);
        m_sellButton.onClick.AddListener(OnSellItem);
    }
    void OnDestroy() { if (instance == this) instance = null; }

    public static bool IsVisible() => instance && instance.m_rootPanel && instance.m_rootPanel.activeSelf;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Show(Trader trader)
    {
        if (m_trader == trader && IsVisible()) return;
        m_trader = trader;
        m_rootPanel.SetActive(true);
        FillList();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Hide()
    {
        m_trader = null;
        m_rootPanel.SetActive(false);
    }

    /// <summary>While visible: closes when the trader or player is gone, too far, or Escape is pressed; else refreshes the buttons.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Update()
    {
        if (!m_rootPanel.activeSelf) return;
        Player player = Player.m_localPlayer;
        if (!m_trader || !player || Vector3.Distance(m_trader.transform.position, player.transform.position) > m_hideDistance
            || Input.GetKeyDown(KeyCode.Escape))
        {
            Hide();
            return;
        }
        UpdateBuyButton();
        UpdateSellButton();
        m_coinText.text = GetPlayerCoins().ToString();
    }

    /// <summary>Rebuilds one row per available ware: icon, name (x stack), price, coin icon.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void FillList()
    {
        int coins = GetPlayerCoins();
        int selected = GetSelectedItemIndex();
        List<Trader.TradeItem> items = m_trader.GetAvailableItems();
        foreach (GameObject row in m_itemList) Destroy(row);
        m_itemList.Clear();
        m_listRoot.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, Mathf.Max(m_itemlistBaseSize, items.Count * m_itemSpacing));
        for (int i = 0; i < items.Count; i++)
        {
            Trader.TradeItem item = items[i];
            GameObject row = Instantiate(m_listElement, m_listRoot);
            row.name = "ItemElement";
            row.SetActive(true);
            ((RectTransform)row.transform).anchoredPosition = new Vector2(0f, i * -m_itemSpacing);
            bool affordable = item.m_price <= coins;
            Image icon = row.transform.Find("icon").GetComponent<Image>();
            icon.sprite = item.m_prefab.m_itemData.GetIcon();
            icon.color = affordable ? Color.white : new Color(1f, 0f, 1f, 0f);
            string text = Localization.instance.Localize(item.m_prefab.m_itemData.m_shared.m_name);
            if (item.m_stack > 1) text += " x" + item.m_stack;
            TMP_Text name = row.transform.Find("name").GetComponent<TMP_Text>();
            name.text = text;
            name.color = affordable ? Color.white : Color.grey;
            TMP_Text price = Utils.FindChild(row.transform, "price").GetComponent<TMP_Text>();
            price.text = item.m_price.ToString();
            if (!affordable) price.color = Color.grey;
            // Rows get only a click listener in this stub; the game's store rows also carry a
            // tooltip with the item's description.
            row.GetComponent<Button>().onClick.AddListener(() => SelectItem(m_itemList.IndexOf(row), false));
            m_itemList.Add(row);
        }
        SelectItem(selected < 0 ? 0 : selected, false);
    }

    /// <summary>
    /// center is ignored and nothing scrolls, while the game's store scrolls the list to bring the
    /// chosen row into view.
    /// </summary>
    public void SelectItem(int index, bool center)
    {
        for (int i = 0; i < m_itemList.Count; i++) m_itemList[i].transform.Find("selected").gameObject.SetActive(i == index);
        List<Trader.TradeItem> items = m_trader.GetAvailableItems();
        m_selectedItem = index >= 0 && index < items.Count ? items[index] : null;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public int GetSelectedItemIndex()
    {
        int result = 0;
        List<Trader.TradeItem> items = m_trader.GetAvailableItems();
        for (int i = 0; i < items.Count; i++) if (items[i] == m_selectedItem) result = i;
        return result;
    }

    public int GetPlayerCoins() => Player.m_localPlayer.GetInventory().CountItems(m_coinPrefab.m_itemData.m_shared.m_name);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool CanAfford(Trader.TradeItem item) => item.m_price <= GetPlayerCoins();

    void OnBuyItem() => BuySelectedItem();
    void OnSellItem() => SellItem();

    /// <summary>Pays the price in coins for the selected ware's stack.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void BuySelectedItem()
    {
        if (m_selectedItem == null || !CanAfford(m_selectedItem)) return;
        ItemDrop.ItemData data = m_selectedItem.m_prefab.m_itemData;
        int stack = Mathf.Min(m_selectedItem.m_stack, data.m_shared.m_maxStackSize);
        Inventory inventory = Player.m_localPlayer.GetInventory();
        if (inventory.AddItem(m_selectedItem.m_prefab.name, stack, data.m_quality, data.m_variant, 0L, "") == null) return;
        inventory.RemoveItem(m_coinPrefab.m_itemData.m_shared.m_name, m_selectedItem.m_price);
        m_trader.OnBought(m_selectedItem);
        m_buyEffects.Create(transform.position, Quaternion.identity);
        Player.m_localPlayer.ShowPickupMessage(data, stack);
        FillList();
        Gogan.LogEvent("Game", "BoughtItem", m_selectedItem?.m_prefab.name, 0L);
    }

    public void UpdateBuyButton() => m_buyButton.interactable = m_selectedItem != null && CanAfford(m_selectedItem);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateSellButton() => m_sellButton.interactable = GetSellableItem() != null;

    /// <summary>Sells the first valuable stack for its value in coins.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SellItem()
    {
        ItemDrop.ItemData item = GetSellableItem();
        if (item == null) return;
        int price = item.m_shared.m_value * item.m_stack;
        Inventory inventory = Player.m_localPlayer.GetInventory();
        inventory.RemoveItem(item);
        inventory.AddItem(m_coinPrefab.gameObject.name, price, m_coinPrefab.m_itemData.m_quality, m_coinPrefab.m_itemData.m_variant, 0L, "");
        string text = item.m_stack > 1 ? item.m_stack + "x" + item.m_shared.m_name : item.m_shared.m_name;
        m_sellEffects.Create(transform.position, Quaternion.identity);
        Player.m_localPlayer.Message(MessageHud.MessageType.TopLeft, Localization.instance.Localize("$msg_sold", text, price.ToString()), 0, item.GetIcon());
        m_trader.OnSold();
        FillList();
        Gogan.LogEvent("Game", "SoldItem", text, 0L);
    }

    public ItemDrop.ItemData GetSellableItem()
    {
        var items = new List<ItemDrop.ItemData>();
        Player.m_localPlayer.GetInventory().GetValuableItems(items);
        foreach (ItemDrop.ItemData item in items)
            if (item.m_shared.m_name != m_coinPrefab.m_itemData.m_shared.m_name) return item;
        return null;
    }
}
