// Stand-in for the game (Valheim): items (ItemDrop with its item data) and inventories.
using System.Collections.Generic;
using UnityEngine;
using Object = UnityEngine.Object;

public class ItemDrop : MonoBehaviour
{
    public class ItemData
    {
        public enum ItemType
        {
            None,
            Material,
            Consumable,
            OneHandedWeapon,
            Bow,
            Shield,
            Helmet,
            Chest,
            Ammo,
            Legs,
            Hands,
            Trophy,
            TwoHandedWeapon,
            Torch,
            Misc,
            Shoulder,
            Utility,
            Tool,
            Attach_Atgeir,
            Fish,
            TwoHandedWeaponLeft,
            AmmoNonEquipable,
            Trinket,
        }

        // What every item of one kind shares.
        public class SharedData
        {
            public string m_name = "";
            public string m_description = "";
            public Sprite[] m_icons = new Sprite[0];
            public ItemType m_itemType = ItemType.Misc;
            public int m_maxStackSize = 1;
            public int m_maxQuality = 1;
            public float m_weight = 1f;
            public int m_value;
            public bool m_teleportable = true;
            public bool m_useDurability;
            public float m_maxDurability = 100f;
            public float m_durabilityPerLevel = 50f;
            public float m_food;
            public float m_foodStamina;
            public float m_foodEitr;
            public float m_foodBurnTime;
            public Skills.SkillType m_skillType = Skills.SkillType.Unarmed;
            public HitData.DamageTypes m_damages;
        }

        public SharedData m_shared = new SharedData();
        public int m_stack = 1;
        public float m_durability = 100f;
        public int m_quality = 1;
        public Vector2i m_gridPos;
        public bool m_equipped;
        public GameObject m_dropPrefab;

        // A copy that shares the SharedData.
        public ItemData Clone() => (ItemData)MemberwiseClone();
        public float GetMaxDurability() => m_shared.m_maxDurability + Mathf.Max(0, m_quality - 1) * m_shared.m_durabilityPerLevel;
    }

    public ItemData m_itemData = new ItemData();

    // Each dropped item gets its own data (the prefab's is the template).
    private void Awake()
    {
        m_itemData = m_itemData.Clone();
    }

    public bool IsPiece() => GetComponent<Piece>() != null;

    // An item on the ground, from its prefab, carrying this data.
    public static ItemDrop DropItem(ItemData item, int amount, Vector3 position, Quaternion rotation)
    {
        if (item?.m_dropPrefab == null)
        {
            return null;
        }
        ItemDrop drop = Object.Instantiate(item.m_dropPrefab, position, rotation).GetComponent<ItemDrop>();
        if (drop == null)
        {
            return null;
        }
        drop.m_itemData = item.Clone();
        drop.m_itemData.m_stack = amount > 0 ? amount : item.m_stack;
        drop.m_itemData.m_equipped = false;
        return drop;
    }
}

// A grid of item stacks.
public class Inventory
{
    private readonly string m_name;
    private readonly int m_width;
    private readonly int m_height;
    private readonly List<ItemDrop.ItemData> m_inventory = new List<ItemDrop.ItemData>();

    public Inventory(string name, int width, int height)
    {
        m_name = name;
        m_width = width;
        m_height = height;
    }

    public string GetName() => m_name;
    public int GetWidth() => m_width;
    public int GetHeight() => m_height;
    public List<ItemDrop.ItemData> GetAllItems() => m_inventory;
    public int NrOfItems() => m_inventory.Count;
    public bool IsValidSlot(Vector2i p) => p.x >= 0 && p.y >= 0 && p.x < m_width && p.y < m_height;
    public ItemDrop.ItemData GetItemAt(int x, int y) => m_inventory.Find(i => i.m_gridPos.x == x && i.m_gridPos.y == y);
    public int GetEmptySlots() => m_width * m_height - m_inventory.FindAll(i => IsValidSlot(i.m_gridPos)).Count;
    public bool RemoveItem(ItemDrop.ItemData item) => m_inventory.Remove(item);
    public void RemoveAll() => m_inventory.Clear();

    public Vector2i FindEmptySlot()
    {
        for (int y = 0; y < m_height; y++)
        {
            for (int x = 0; x < m_width; x++)
            {
                if (GetItemAt(x, y) == null)
                {
                    return new Vector2i(x, y);
                }
            }
        }
        return new Vector2i(-1, -1);
    }

    // Fills partial stacks of the same item first, then free slots; all or nothing.
    public bool AddItem(GameObject prefab, int amount)
    {
        ItemDrop drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
        if (drop == null || amount <= 0)
        {
            return false;
        }
        ItemDrop.ItemData.SharedData shared = drop.m_itemData.m_shared;
        int max = Mathf.Max(1, shared.m_maxStackSize);
        List<ItemDrop.ItemData> partial = m_inventory.FindAll(i => i.m_shared.m_name == shared.m_name && i.m_quality == 1
            && i.m_stack < max && IsValidSlot(i.m_gridPos));
        int room = GetEmptySlots() * max;
        partial.ForEach(i => room += max - i.m_stack);
        if (room < amount)
        {
            return false;
        }
        foreach (ItemDrop.ItemData item in partial)
        {
            int add = Mathf.Min(amount, max - item.m_stack);
            item.m_stack += add;
            amount -= add;
        }
        while (amount > 0)
        {
            ItemDrop.ItemData item = drop.m_itemData.Clone();
            item.m_stack = Mathf.Min(amount, max);
            item.m_quality = 1;
            item.m_durability = item.GetMaxDurability();
            item.m_equipped = false;
            item.m_dropPrefab = prefab;
            item.m_gridPos = FindEmptySlot();
            m_inventory.Add(item);
            amount -= item.m_stack;
        }
        return true;
    }

    // Puts the item at this slot as it is, valid or not.
    public void AddItem(ItemDrop.ItemData item, Vector2i pos)
    {
        item.m_gridPos = pos;
        m_inventory.Add(item);
    }

    // Items that have lost durability.
    public void GetWornItems(List<ItemDrop.ItemData> worn)
    {
        foreach (ItemDrop.ItemData item in m_inventory)
        {
            if (item.m_shared.m_useDurability && item.m_durability < item.GetMaxDurability())
            {
                worn.Add(item);
            }
        }
    }

    // By the item's $name token or its prefab name.
    public int CountItems(string name)
    {
        int n = 0;
        foreach (ItemDrop.ItemData item in m_inventory)
        {
            if (item.m_shared.m_name == name || (item.m_dropPrefab != null && item.m_dropPrefab.name == name))
            {
                n += item.m_stack;
            }
        }
        return n;
    }

    // Items off the grid, or sharing a slot with an earlier item.
    public List<ItemDrop.ItemData> GetInvalidItems()
    {
        var seen = new HashSet<Vector2i>();
        return m_inventory.FindAll(i => !IsValidSlot(i.m_gridPos) || !seen.Add(i.m_gridPos));
    }
}
