// Stand-in for the game's items: ObjectDB (item prefabs), ItemDrop with ItemData/SharedData, Inventory
// (a width x height grid with stacks, saved to a ZPackage), Vector2i and EffectList (no effects are played).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;
using UnityEngine;

public struct Vector2i : IEquatable<Vector2i>
{
    public int x, y;
    public Vector2i(int x, int y) { this.x = x; this.y = y; }
    public static Vector2i zero => default;
    public bool Equals(Vector2i o) => x == o.x && y == o.y;
    public override bool Equals(object obj) => obj is Vector2i v && Equals(v);
    public override int GetHashCode() => HashCode.Combine(x, y);
    public static bool operator ==(Vector2i a, Vector2i b) => a.Equals(b);
    public static bool operator !=(Vector2i a, Vector2i b) => !a.Equals(b);
    public override string ToString() => "(" + x + ", " + y + ")";
}

public class EffectList
{
    /// <summary>
    /// Creates nothing and always returns an empty array in this stub, whereas the game's
    /// EffectList instantiates its effect prefabs and returns them.
    /// </summary>
    public GameObject[] Create(Vector3 basePos, Quaternion baseRot, Transform baseParent = null, float scale = 1f, int variant = -1, int seed = 0)
        => Array.Empty<GameObject>();
}

public class ObjectDB : MonoBehaviour
{
    public static ObjectDB instance { get; private set; }
    public List<GameObject> m_items = new List<GameObject>();
    void Awake() => instance = this;
    void OnDestroy() { if (instance == this) instance = null; }
    public GameObject GetItemPrefab(string name) => m_items.FirstOrDefault(item => item.name == name);
    public GameObject GetItemPrefab(int hash) => m_items.FirstOrDefault(item => item.name.GetStableHashCode() == hash);
}

public class ItemDrop : MonoBehaviour
{
    public ItemData m_itemData = new ItemData();

    [Serializable]
    public class ItemData
    {
        public enum ItemType { None, Material, Consumable, OneHandedWeapon, Bow, Shield, Helmet, Chest, Legs = 11, TwoHandedWeapon = 14, Tool = 19 }

        [Serializable]
        public class SharedData
        {
            public string m_name = "";
            public string m_description = "";
            public ItemType m_itemType = ItemType.Material;
            public int m_maxStackSize = 1;
            public int m_maxQuality = 1;
            public int m_value;
            public bool m_useDurability;
            public bool m_canBeReparied;
            public float m_maxDurability = 100f;
            public float m_durabilityPerLevel = 50f;
            public Sprite[] m_icons = Array.Empty<Sprite>();
        }

        public SharedData m_shared = new SharedData();
        public int m_stack = 1;
        public int m_quality = 1;
        public int m_variant;
        public float m_durability = 100f;
        public int m_worldLevel;
        public bool m_equipped;
        public bool m_pickedUp;
        public bool m_cheated;
        public long m_crafterID;
        public string m_crafterName = "";
        public Dictionary<string, string> m_customData = new Dictionary<string, string>();
        public GameObject m_dropPrefab;
        public Vector2i m_gridPos;

        /// <summary>A copy sharing m_shared, with its own custom data.</summary>
        public ItemData Clone()
        {
            var copy = (ItemData)MemberwiseClone();
            copy.m_customData = new Dictionary<string, string>(m_customData);
            return copy;
        }
        public float GetMaxDurability() => GetMaxDurability(m_quality);
        public float GetMaxDurability(int quality) => m_shared.m_maxDurability + Math.Max(0, quality - 1) * m_shared.m_durabilityPerLevel;
        public Sprite GetIcon() => m_shared.m_icons.Length == 0 ? null : m_shared.m_icons[Mathf.Clamp(m_variant, 0, m_shared.m_icons.Length - 1)];
        public bool IsEquipable() => m_shared.m_itemType >= ItemType.OneHandedWeapon;

        /// <summary>Localized name, description, value and durability lines.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public string GetTooltip(int stackOverride = -1)
        {
            // The tooltip here holds only the name, description, quality, value and durability;
            // the game's tooltip also lists other stats, such as weight.
            int stack = stackOverride >= 0 ? stackOverride : m_stack;
            var text = new StringBuilder();
            text.Append(m_shared.m_name).Append('\n').Append(m_shared.m_description);
            if (m_shared.m_maxQuality > 1) text.Append("\n$item_quality: <color=orange>").Append(m_quality).Append("</color>");
            if (m_shared.m_value > 0) text.Append("\n$item_value: <color=orange>").Append(m_shared.m_value * stack).Append("</color>");
            if (m_shared.m_useDurability)
                text.Append("\n$item_durability: <color=orange>").Append(Mathf.CeilToInt(m_durability)).Append('/').Append(Mathf.CeilToInt(GetMaxDurability())).Append("</color>");
            return Localization.instance.Localize(text.ToString());
        }
    }
}

public class Inventory
{
    public string m_name;
    public int m_width, m_height;
    public List<ItemDrop.ItemData> m_inventory = new List<ItemDrop.ItemData>();
    public bool m_temoraryInventory;
    public Action m_onChanged;

    /// <summary>
    /// The background sprite is ignored in this stub, unlike the game's Inventory, which keeps it.
    /// </summary>
    public Inventory(string name, Sprite bkg, int w, int h) { m_name = name; m_width = w; m_height = h; }

    public List<ItemDrop.ItemData> GetAllItems() => m_inventory;
    public List<ItemDrop.ItemData> GetAllItemsSortedByName()
        => m_inventory.OrderBy(i => Localization.instance.Localize(i.m_shared.m_name), StringComparer.Ordinal).ThenBy(i => i.m_quality).ToList();
    public void GetValuableItems(List<ItemDrop.ItemData> items) => items.AddRange(m_inventory.Where(i => i.m_shared.m_value > 0));
    public ItemDrop.ItemData GetItemAt(int x, int y) => m_inventory.FirstOrDefault(i => i.m_gridPos.x == x && i.m_gridPos.y == y);
    public bool ContainsItem(ItemDrop.ItemData item) => m_inventory.Contains(item);
    public int GetEmptySlots() => m_width * m_height - m_inventory.Count;
    public int CountItems(string name, int quality = -1, bool matchWorldLevel = true)
        => m_inventory.Where(i => i.m_shared.m_name == name && (quality < 0 || i.m_quality == quality)
            && (!matchWorldLevel || i.m_worldLevel >= Game.m_worldLevel)).Sum(i => i.m_stack);

    /// <summary>The first free cell; weapons (topFirst) fill the top row first, other items the rows below it first.</summary>
    public Vector2i FindEmptySlot(bool topFirst)
    {
        IEnumerable<int> rows = topFirst ? Enumerable.Range(0, m_height) : Enumerable.Range(1, Math.Max(0, m_height - 1)).Append(0);
        foreach (int y in rows)
            for (int x = 0; x < m_width; x++)
                if (GetItemAt(x, y) == null) return new Vector2i(x, y);
        return new Vector2i(-1, -1);
    }

    ItemDrop.ItemData FreeStack(ItemDrop.ItemData item) => m_inventory.FirstOrDefault(i => i.m_shared.m_name == item.m_shared.m_name
        && i.m_quality == item.m_quality && i.m_worldLevel == item.m_worldLevel && i.m_stack < i.m_shared.m_maxStackSize);

    /// <summary>Places a clone of amount of the item at (x, y), or stacks onto a matching item there; then Changed.</summary>
    public bool AddItem(ItemDrop.ItemData item, int amount, int x, int y, bool playerAdded = false)
    {
        amount = Math.Min(amount, item.m_stack);
        if (x < 0 || y < 0 || x >= m_width || y >= m_height) return false;
        bool added;
        ItemDrop.ItemData at = GetItemAt(x, y);
        if (at != null)
        {
            if (at.m_shared.m_name != item.m_shared.m_name || at.m_worldLevel != item.m_worldLevel
                || (at.m_shared.m_maxQuality > 1 && at.m_quality != item.m_quality)) return false;
            int moved = Math.Min(at.m_shared.m_maxStackSize - at.m_stack, amount);
            if (moved <= 0) return false;
            at.m_stack += moved;
            item.m_stack -= moved;
            added = moved == amount;
        }
        else
        {
            ItemDrop.ItemData placed = item.Clone();
            placed.m_stack = amount;
            placed.m_gridPos = new Vector2i(x, y);
            m_inventory.Add(placed);
            item.m_stack -= amount;
            added = true;
        }
        Changed();
        return added;
    }

    /// <summary>Adds the item itself: onto free stacks first, the rest into an empty cell; then Changed.</summary>
    public bool AddItem(ItemDrop.ItemData item)
    {
        bool added = Place(item);
        Changed();
        return added;
    }
    bool Place(ItemDrop.ItemData item)
    {
        if (item.m_shared.m_maxStackSize > 1)
            for (ItemDrop.ItemData stack = FreeStack(item); item.m_stack > 0 && stack != null; stack = FreeStack(item))
            {
                int moved = Math.Min(stack.m_shared.m_maxStackSize - stack.m_stack, item.m_stack);
                stack.m_stack += moved;
                item.m_stack -= moved;
            }
        if (item.m_stack <= 0) return true;
        Vector2i slot = FindEmptySlot(item.IsEquipable());
        if (slot.x < 0) return false;
        item.m_gridPos = slot;
        m_inventory.Add(item);
        return true;
    }

    /// <summary>Gives stack of the named ObjectDB item (in chunks of its stack size); returns the last item placed.</summary>
    public ItemDrop.ItemData AddItem(string name, int stack, int quality, int variant, long crafterID, string crafterName, bool pickedUp = false)
    {
        ItemDrop.ItemData last = null;
        foreach (ItemDrop.ItemData item in Create(name, stack, quality, variant, crafterID, crafterName, pickedUp))
            if (Place(item)) last = item;
        Changed();
        return last;
    }
    public ItemDrop.ItemData AddItem(GameObject prefab, int amount) => AddItem(prefab.name, amount, 1, 0, 0L, "");

    static IEnumerable<ItemDrop.ItemData> Create(string name, int stack, int quality, int variant, long crafterID, string crafterName, bool pickedUp)
    {
        GameObject prefab = ObjectDB.instance ? ObjectDB.instance.GetItemPrefab(name) : null;
        ItemDrop drop = prefab ? prefab.GetComponent<ItemDrop>() : null;
        if (drop == null) yield break;
        for (int left = stack; left > 0;)
        {
            ItemDrop.ItemData item = drop.m_itemData.Clone();
            item.m_dropPrefab = prefab;
            item.m_stack = Math.Min(left, Math.Max(1, item.m_shared.m_maxStackSize));
            item.m_quality = quality;
            item.m_variant = variant;
            item.m_durability = item.GetMaxDurability();
            item.m_crafterID = crafterID;
            item.m_crafterName = crafterName ?? "";
            item.m_worldLevel = Game.m_worldLevel;
            item.m_pickedUp = pickedUp;
            left -= item.m_stack;
            yield return item;
        }
    }

    public bool RemoveItem(ItemDrop.ItemData item)
    {
        if (!m_inventory.Remove(item)) return false;
        Changed();
        return true;
    }
    public bool RemoveItem(ItemDrop.ItemData item, int amount)
    {
        amount = Math.Min(item.m_stack, amount);
        if (amount == item.m_stack) return RemoveItem(item);
        if (!m_inventory.Contains(item)) return false;
        item.m_stack -= amount;
        Changed();
        return true;
    }
    public void RemoveItem(string name, int amount, int itemQuality = -1, bool worldLevelBased = true)
    {
        foreach (ItemDrop.ItemData item in m_inventory.ToArray())
        {
            if (amount <= 0) break;
            if (item.m_shared.m_name != name || (itemQuality >= 0 && item.m_quality != itemQuality)
                || (worldLevelBased && item.m_worldLevel < Game.m_worldLevel)) continue;
            int take = Math.Min(item.m_stack, amount);
            item.m_stack -= take;
            amount -= take;
            if (item.m_stack <= 0) m_inventory.Remove(item);
        }
        Changed();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Changed(bool itemAdded = false, bool itemRemoved = false) => m_onChanged?.Invoke();

    /// <summary>Every item in list order: prefab name, stack, durability, cell, flags, crafter, custom data.</summary>
    public void Save(ZPackage pkg)
    {
        pkg.Write(106);
        pkg.Write(m_inventory.Count);
        foreach (ItemDrop.ItemData item in m_inventory)
        {
            pkg.Write(item.m_dropPrefab ? item.m_dropPrefab.name : "");
            pkg.Write(item.m_stack); pkg.Write(item.m_durability); pkg.Write(item.m_gridPos); pkg.Write(item.m_equipped);
            pkg.Write(item.m_quality); pkg.Write(item.m_variant); pkg.Write(item.m_crafterID); pkg.Write(item.m_crafterName);
            pkg.Write(item.m_customData.Count);
            foreach (var pair in item.m_customData.OrderBy(p => p.Key, StringComparer.Ordinal)) { pkg.Write(pair.Key); pkg.Write(pair.Value); }
            pkg.Write(item.m_worldLevel); pkg.Write(item.m_pickedUp); pkg.Write(item.m_cheated);
        }
    }

    public void Load(ZPackage pkg)
    {
        pkg.ReadInt();
        m_inventory.Clear();
        for (int n = pkg.ReadInt(); n > 0; n--)
        {
            string name = pkg.ReadString();
            int stack = pkg.ReadInt(); float durability = pkg.ReadSingle(); Vector2i pos = pkg.ReadVector2i(); bool equipped = pkg.ReadBool();
            int quality = pkg.ReadInt(), variant = pkg.ReadInt(); long crafterID = pkg.ReadLong(); string crafterName = pkg.ReadString();
            var custom = new Dictionary<string, string>();
            for (int c = pkg.ReadInt(); c > 0; c--) custom[pkg.ReadString()] = pkg.ReadString();
            int worldLevel = pkg.ReadInt(); bool pickedUp = pkg.ReadBool(), cheated = pkg.ReadBool();
            ItemDrop.ItemData item = Create(name, 1, quality, variant, crafterID, crafterName, pickedUp).FirstOrDefault();
            if (item == null) continue;
            item.m_stack = stack; item.m_durability = durability; item.m_gridPos = pos; item.m_equipped = equipped;
            item.m_customData = custom; item.m_worldLevel = worldLevel; item.m_cheated = cheated;
            m_inventory.Add(item);
        }
        Changed();
    }
}
