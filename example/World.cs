// The host's part: the stand-in server's world as the game and the hall plugin leave it, and the frames that drive the plugin.
using System.Collections.Generic;
using System.IO;
using BepInEx;
using JunkBuyer;
using UnityEngine;

namespace Example
{
    public sealed class World
    {
        /// <summary>
        /// This is the ZDO key under which Place stores each hall object's role string.
        /// </summary>
        public const string RoleKey = "elralix.PortalHall.role";
        /// <summary>
        /// Localization finds the column headed "English" in the first line and maps column 0 to
        /// it, so only the English cells are read. The Russian cell of item_tin is empty.
        /// </summary>
        public const string Table =
            "Key,English,Russian\n" +
            "item_coins,Coins,Монеты\n" +
            "item_copper,Copper,Медь\n" +
            "item_tin,Tin,\n" +
            "item_bronze,Bronze,Бронза\n" +
            "item_iron,Iron,Железо\n" +
            "item_resin,Resin,Смола\n" +
            "item_trophy_boar,Boar trophy,Трофей: вепрь\n" +
            "item_wood,Wood,Дерево\n" +
            "item_sword_bronze,Bronze sword,Бронзовый меч\n" +
            "item_sword_iron,Iron sword,Железный меч\n" +
            "item_club,Club,Дубина\n";

        public ZDO SellChest, SalvageChest, SellSign, SalvageSign;
        public ZNetPeer Player;
        public GameObject Host;

        /// <summary>A running server with its world up, the hall's chests and signs, and one player beside them.</summary>
        public static World Create(string configPath, string worldName = "Demo")
        {
            Paths.ConfigPath = configPath;
            // Each of these constructors stores itself in its class's static instance, so later
            // code reaches them through those fields. ObjectDB must exist before the Item calls
            // below, and ZNetScene before Place and Contents.
            new ZNet(worldName, true);
            new ZDOMan(1L);
            new ZRoutedRpc();
            var scene = new ZNetScene();
            var db = new ObjectDB();
            new ZoneSystem { LocationsGenerated = true }.SetGlobalKey("defeated_gdking");
            // The tables must be in place before Localization.instance is first read, because that
            // instance loads them once, lazily, and keeps them.
            Localization.m_localizationSettings.Localizations = new List<TextAsset> { new TextAsset(Table) };

            Item(db, "Coins", "item_coins", 999, 0);
            foreach (string metal in new[] { "Copper", "Tin", "Bronze", "Iron" })
                Item(db, metal, "item_" + metal.ToLowerInvariant(), 30, 0, teleportable: false);
            Item(db, "Resin", "item_resin", 50, 0);
            Item(db, "TrophyBoar", "item_trophy_boar", 20, 0);
            ItemDrop wood = Item(db, "Wood", "item_wood", 50, 0);
            // GetAmount returns m_amount for quality 1 and m_amountPerLevel above it. A bronze
            // sword therefore takes 8 Bronze and 2 Wood to craft, and the upgrade to quality 2
            // takes 4 Bronze and 0 Wood.
            Recipe(db, Item(db, "SwordBronze", "item_sword_bronze", 1, 0), (Find(db, "Bronze"), 8, 4), (wood, 2, 0));
            Recipe(db, Item(db, "SwordIron", "item_sword_iron", 1, 0), (Find(db, "Iron"), 20, 10), (wood, 2, 0));
            Recipe(db, Item(db, "Club", "item_club", 1, 0), (wood, 6, 3));

            // ZNetScene.GetPrefab matches by the stable hash of the name, so this name must equal
            // the prefab string Place hashes. Contents reads its 4×2 size, which gives 8 slots.
            var chest = new GameObject("piece_chest_wood");
            Container container = chest.AddComponent<Container>();
            container.m_width = 4;
            container.m_height = 2;
            scene.m_prefabs.Add(chest);
            scene.m_prefabs.Add(new GameObject("sign"));

            // Objects sit at x 10820 + offset and z 300, so the zone is floor((10820+32)/64) = 169
            // and floor(332/64) = 5. The player at (10823, 304) falls in the same zone (169, 5).
            var world = new World
            {
                SellChest = Place("piece_chest_wood", 0f, "buyer.chest.sell"),
                SalvageChest = Place("piece_chest_wood", 3f, "buyer.chest.salvage"),
                SellSign = Place("sign", 1f, "buyer.sign.sell"),
                SalvageSign = Place("sign", 4f, "buyer.sign.salvage"),
            };
            ZDO character = ZDOMan.instance.CreateNewZDO(new Vector3(10823f, 0f, 304f), "Player".GetStableHashCode());
            character.Set(ZDOVars.s_playerID, 12345L);
            // The peer uid 100 differs from the server's session id 1, and Deposit hands chest
            // ownership to this uid.
            world.Player = new ZNetPeer(100L, "Bjorn", character.m_uid, "Steam_76561198000000001");
            ZNet.instance.GetPeers().Add(world.Player);
            return world;
        }

        /// <summary>BepInEx's part: the plugin is created on its manager object, which calls Awake.</summary>
        public Plugin Load()
        {
            // Frames sends messages to Host, so Frames must not be called before Load, or Host is
            // null.
            Host = new GameObject("BepInEx_Manager");
            return Host.AddComponent<Plugin>();
        }

        /// <summary>The game's frames: time moves past the plugin's 5-second pass, then Update.</summary>
        public void Frames(int count)
        {
            for (int i = 0; i < count; i++)
            {
                // Each frame moves Time.time 6 seconds forward before Update, so every frame gets
                // past a 5-second interval.
                Time.time += 6f;
                Host.SendMessage("Update");
            }
        }

        /// <summary>One item as the game makes it from its prefab.</summary>
        public static ItemDrop.ItemData New(string prefab, int stack = 1, int quality = 1)
        {
            // GetItemPrefab returns null for a name that Create did not register, and the next
            // line then throws.
            GameObject go = ObjectDB.instance.GetItemPrefab(prefab);
            // Clone copies custom data but keeps the prefab's SharedData object. Inventory.AddItem
            // compares that reference to merge stacks, so items made here stack with loaded ones.
            ItemDrop.ItemData item = go.GetComponent<ItemDrop>().m_itemData.Clone();
            item.m_dropPrefab = go;
            item.m_stack = stack;
            item.m_quality = quality;
            return item;
        }

        /// <summary>What the player's client leaves: the items saved into the chest, the chest its own and closed.</summary>
        public void Deposit(ZDO chest, params ItemDrop.ItemData[] items)
        {
            // Starting from the chest's saved contents makes Deposit append rather than replace.
            // An item that does not fit is left out, because AddItem then adds nothing: the sell
            // chest's four items use 4 of its 8 slots.
            Inventory inventory = Contents(chest);
            foreach (ItemDrop.ItemData item in items) inventory.AddItem(item);
            var pkg = new ZPackage();
            inventory.Save(pkg);
            chest.SetOwner(Player.m_uid);
            // The chest is saved as owned by the player and not in use, and each Set raises the
            // ZDO's DataRevision.
            chest.Set(ZDOVars.s_inUse, 0);
            chest.Set(ZDOVars.s_items, pkg.GetArray());
        }

        public static Inventory Contents(ZDO chest)
        {
            Container c = ZNetScene.instance.GetPrefab(chest.GetPrefab()).GetComponent<Container>();
            var inventory = new Inventory("chest", null, c.m_width, c.m_height);
            byte[] bytes = chest.GetByteArray(ZDOVars.s_items);
            // A chest without saved items gives an empty inventory of the prefab's size.
            if (bytes != null) inventory.Load(new ZPackage(bytes));
            return inventory;
        }

        public List<object[]> Messages() => ZRoutedRpc.instance.SentTo(Player.m_uid, "ShowMessage");

        public static string CommandFile => Path.Combine(Paths.ConfigPath, Plugin.Guid + ".command");

        private static ItemDrop Item(ObjectDB db, string name, string token, int maxStack, int value, bool teleportable = true)
        {
            var go = new GameObject(name);
            ItemDrop drop = go.AddComponent<ItemDrop>();
            // Each prefab gets its own SharedData, and m_name is "$" plus the table key so that
            // Localization.Localize can translate it.
            drop.m_itemData.m_shared = new ItemDrop.ItemData.SharedData
            {
                m_name = "$" + token, m_maxStackSize = maxStack, m_value = value, m_teleportable = teleportable,
            };
            db.m_items.Add(go);
            return drop;
        }

        /// <summary>
        /// The name must already be registered: Bronze and Iron come from the loop above, so Find
        /// works only after it.
        /// </summary>
        private static ItemDrop Find(ObjectDB db, string name) => db.GetItemPrefab(name).GetComponent<ItemDrop>();

        private static void Recipe(ObjectDB db, ItemDrop item, params (ItemDrop Resource, int Amount, int PerLevel)[] resources)
        {
            var requirements = new Piece.Requirement[resources.Length];
            for (int i = 0; i < resources.Length; i++)
                requirements[i] = new Piece.Requirement
                {
                    m_resItem = resources[i].Resource, m_amount = resources[i].Amount, m_amountPerLevel = resources[i].PerLevel,
                };
            db.m_recipes.Add(new Recipe { m_item = item, m_resources = requirements });
        }

        /// <summary>An object of the hall, as the hall plugin leaves it: its role string at the hall's place.</summary>
        private static ZDO Place(string prefab, float offset, string role)
        {
            ZDO zdo = ZDOMan.instance.CreateNewZDO(new Vector3(10820f + offset, 0f, 300f), prefab.GetStableHashCode());
            zdo.Set(RoleKey, role);
            return zdo;
        }
    }
}
