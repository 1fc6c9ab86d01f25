// Stand-in for the game's items: object database, recipes, item drops, containers and their inventories, and the package they are saved in.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;

public sealed class ObjectDB
{
    public static ObjectDB instance;

    public readonly List<GameObject> m_items = new List<GameObject>();
    public readonly List<Recipe> m_recipes = new List<Recipe>();

    public ObjectDB() { instance = this; }

    public GameObject GetItemPrefab(string name) => m_items.FirstOrDefault(i => i.name == name);

    /// <summary>The recipe whose item is this item.</summary>
    public Recipe GetRecipe(ItemDrop.ItemData item) =>
        m_recipes.FirstOrDefault(r => r.m_item != null && r.m_item.m_itemData.m_shared.m_name == item.m_shared.m_name);
}

public sealed class Recipe
{
    public ItemDrop m_item;
    public Piece.Requirement[] m_resources = new Piece.Requirement[0];
}

public class Piece : MonoBehaviour
{
    public sealed class Requirement
    {
        public ItemDrop m_resItem;
        public int m_amount = 1;
        public int m_amountPerLevel = 1;

        /// <summary>What crafting (level 1) or the one upgrade to that level takes.</summary>
        public int GetAmount(int qualityLevel) => qualityLevel <= 1 ? m_amount : m_amountPerLevel;
    }
}

public sealed class ItemDrop : MonoBehaviour
{
    public ItemData m_itemData = new ItemData();

    public sealed class ItemData
    {
        public SharedData m_shared = new SharedData();
        public int m_stack = 1;
        public int m_quality = 1;
        public int m_worldLevel;
        public Dictionary<string, string> m_customData = new Dictionary<string, string>();
        public GameObject m_dropPrefab;

        /// <summary>A copy with its own custom data; the shared data stays shared, as for every item of a kind.</summary>
        public ItemData Clone()
        {
            var copy = (ItemData)MemberwiseClone();
            copy.m_customData = new Dictionary<string, string>(m_customData);
            return copy;
        }

        public sealed class SharedData
        {
            public string m_name = "";
            public int m_maxStackSize = 1;
            public int m_value;
            public bool m_teleportable = true;
        }
    }
}

public sealed class Container : MonoBehaviour
{
    public int m_width = 4;
    public int m_height = 2;
}

/// <summary>A grid of width × height slots, one stack a slot.</summary>
public sealed class Inventory
{
    private readonly List<ItemDrop.ItemData> _items = new List<ItemDrop.ItemData>();
    private readonly int _slots;

    public Inventory(string name, Sprite background, int width, int height) { _slots = width * height; }

    public List<ItemDrop.ItemData> GetAllItems() => _items;

    public bool RemoveItem(ItemDrop.ItemData item) => _items.Remove(item);

    /// <summary>Stacks onto equal stacks, then fills free slots; false, and nothing added, when it does not fit.</summary>
    public bool AddItem(ItemDrop.ItemData item)
    {
        int max = Math.Max(1, item.m_shared.m_maxStackSize);
        List<ItemDrop.ItemData> equal = _items.Where(i => i.m_shared == item.m_shared && i.m_quality == item.m_quality
            && i.m_worldLevel == item.m_worldLevel && i.m_stack < max).ToList();
        if (equal.Sum(i => max - i.m_stack) + (_slots - _items.Count) * max < item.m_stack) return false;
        int left = item.m_stack;
        foreach (ItemDrop.ItemData i in equal)
        {
            int n = Math.Min(left, max - i.m_stack);
            i.m_stack += n;
            left -= n;
        }
        while (left > 0)
        {
            ItemDrop.ItemData slot = item.Clone();
            slot.m_stack = Math.Min(left, max);
            left -= slot.m_stack;
            _items.Add(slot);
        }
        return true;
    }

    /// <summary>Writes every item by its prefab name, so Load rebuilds it from the object database.</summary>
    public void Save(ZPackage pkg)
    {
        pkg.Write(_items.Count);
        foreach (ItemDrop.ItemData item in _items)
        {
            pkg.Write(item.m_dropPrefab != null ? item.m_dropPrefab.name : "");
            pkg.Write(item.m_stack);
            pkg.Write(item.m_quality);
            pkg.Write(item.m_worldLevel);
            pkg.Write(item.m_customData.Count);
            foreach (KeyValuePair<string, string> kv in item.m_customData)
            {
                pkg.Write(kv.Key);
                pkg.Write(kv.Value);
            }
        }
    }

    /// <summary>Replaces the contents with the saved items; an item the game no longer knows is dropped.</summary>
    public void Load(ZPackage pkg)
    {
        _items.Clear();
        int count = pkg.ReadInt();
        for (int n = 0; n < count; n++)
        {
            string name = pkg.ReadString();
            int stack = pkg.ReadInt(), quality = pkg.ReadInt(), worldLevel = pkg.ReadInt();
            var customData = new Dictionary<string, string>();
            for (int c = pkg.ReadInt(); c > 0; c--) customData[pkg.ReadString()] = pkg.ReadString();
            GameObject prefab = ObjectDB.instance.GetItemPrefab(name);
            if (prefab == null) continue;
            ItemDrop.ItemData item = prefab.GetComponent<ItemDrop>().m_itemData.Clone();
            item.m_dropPrefab = prefab;
            item.m_stack = stack;
            item.m_quality = quality;
            item.m_worldLevel = worldLevel;
            item.m_customData = customData;
            _items.Add(item);
        }
    }
}

public sealed class ZPackage
{
    private readonly MemoryStream _stream;
    private readonly BinaryWriter _writer;
    private readonly BinaryReader _reader;

    public ZPackage() : this(new byte[0]) { }

    public ZPackage(byte[] data)
    {
        _stream = new MemoryStream();
        _stream.Write(data, 0, data.Length);
        _stream.Position = 0;
        _writer = new BinaryWriter(_stream);
        _reader = new BinaryReader(_stream);
    }

    public byte[] GetArray() => _stream.ToArray();

    public void Write(int value) => _writer.Write(value);
    public void Write(string value) => _writer.Write(value);
    public int ReadInt() => _reader.ReadInt32();
    public string ReadString() => _reader.ReadString();
}
