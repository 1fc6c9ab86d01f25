/*
 * Finds the buyer's chests and signs in the hall zone by a role string stored on each object. It
 * also picks the connected player a chest belongs to, reads and writes chest inventories and sign
 * text, and sends messages. Player ids are the socket host name, or "player:" plus the player id
 * when the host name is empty.
 */
using System;
using System.Collections.Generic;
using JunkBuyer.Core;
using UnityEngine;

namespace JunkBuyer
{
    // Контейнеры скупщика в зале: сундук продажи и сундук разборки,
    // табличка продажи и табличка разборки.
    internal static class Stall
    {
        private const string RoleKey = "elralix.PortalHall.role";
        /// <summary>
        /// Reusable buffer for the zone query, cleared at the start of each Find.
        /// </summary>
        private static readonly List<ZDO> Found = new List<ZDO>();
        /// <summary>
        /// Fixed point in the hall; only the zone containing it is searched.
        /// </summary>
        private static Vector3 FameAnchor { get { return new Vector3(10820f, 0f, 300f); } }

        // role -> chest|sign; роли с префиксом buyer. в секторе зала.
        public static Dictionary<string, ZDO> Find()
        {
            Found.Clear();
            ZDOMan.instance.FindSectorObjects(ZoneSystem.GetZone(FameAnchor),
                new SimulationDistance(1, 0, true), Found, null);
            var map = new Dictionary<string, ZDO>();
            foreach (ZDO z in Found)
            {
                string r = z.GetString(RoleKey, "");
                // Only the first object found for each role is kept; later duplicates are ignored.
                if (r.StartsWith(BuyerRoles.Prefix, StringComparison.Ordinal) && !map.ContainsKey(r)) map[r] = z;
            }
            return map;
        }

        // ближайший игровой человек к сундуку: свой пир, либо ближе 10 м; playerId 0 — никого
        public static bool Depositor(ZDO chest, out string id, out long playerId, out string name)
        {
            id = ""; playerId = 0L; name = "";
            // Distance cap in metres. It shrinks to each accepted candidate's distance, so the
            // nearest peer within 10 m wins.
            float best = 10f;
            foreach (ZNetPeer p in ZNet.instance.GetPeers())
            {
                ZDO ch = p.m_characterID.IsNone() ? null : ZDOMan.instance.GetZDO(p.m_characterID);
                if (ch == null) continue;
                bool mine = p.m_uid == chest.GetOwner();
                float d = Vector3.Distance(ch.GetPosition(), chest.GetPosition());
                // The peer that owns the chest object is accepted at any distance and ends the
                // search. Example: with peers at 8 m and 4 m and neither owning the chest, the 4 m
                // peer is chosen.
                if (!mine && d > best) continue;
                best = d;
                playerId = ch.GetLong(ZDOVars.s_playerID, 0L);
                name = p.m_playerName;
                string host = p.m_socket?.GetHostName() ?? "";
                id = host != "" ? host : "player:" + playerId;
                if (mine) break;
            }
            // Success depends on a non-zero player id, not only on a peer being chosen.
            return playerId != 0L;
        }

        public static bool Online(long playerId, out string id, out string name)
        {
            id = ""; name = "";
            foreach (ZNetPeer p in ZNet.instance.GetPeers())
            {
                ZDO ch = p.m_characterID.IsNone() ? null : ZDOMan.instance.GetZDO(p.m_characterID);
                // Takes the first peer whose character carries the given player id, and builds the
                // same id format as Depositor.
                if (ch != null && ch.GetLong(ZDOVars.s_playerID, 0L) == playerId)
                {
                    name = p.m_playerName;
                    string host = p.m_socket?.GetHostName() ?? "";
                    id = host != "" ? host : "player:" + playerId;
                    return true;
                }
            }
            return false;
        }

        public static Inventory Load(ZDO chest, byte[] bytes)
        {
            // The grid size comes from the chest prefab's Container; a prefab without one gives
            // null.
            Container c = ZNetScene.instance.GetPrefab(chest.GetPrefab())?.GetComponent<Container>();
            if (c == null) return null;
            var inv = new Inventory("buyer", null, c.m_width, c.m_height);
            inv.Load(new ZPackage(bytes));
            return inv;
        }

        public static void Save(ZDO chest, Inventory inventory)
        {
            var p = new ZPackage();
            inventory.Save(p);
            // Ownership moves to this session before the item bytes are written, and the forced
            // send pushes the change out immediately.
            chest.SetOwner(ZDOMan.GetSessionID());
            chest.Set(ZDOVars.s_items, p.GetArray());
            ZDOMan.instance.ForceSendZDO(chest.m_uid);
        }

        public static byte[] Snapshot(Inventory inventory)
        {
            var p = new ZPackage();
            inventory.Save(p);
            return p.GetArray();
        }
        public static void Restore(Inventory inventory, byte[] snapshot) { inventory.Load(new ZPackage(snapshot)); }

        public static bool AddAll(Inventory inventory, GameObject prefab, int amount)
        {
            ItemDrop drop = prefab.GetComponent<ItemDrop>();
            while (amount > 0)
            {
                ItemDrop.ItemData item = drop.m_itemData.Clone();
                item.m_dropPrefab = prefab;
                // Stacks are capped at the item's max stack size, with a minimum of 1. For
                // example, 70 items with a max of 50 are added as 50, then 20.
                item.m_stack = Math.Min(amount, Math.Max(1, item.m_shared.m_maxStackSize));
                item.m_worldLevel = (byte)Game.m_worldLevel;
                amount -= item.m_stack;
                // Returns false on the first failed add; any stacks added before that stay in the
                // inventory.
                if (!inventory.AddItem(item)) return false;
            }
            return true;
        }

        public static void SetSign(ZDO sign, string text)
        {
            text = "<color=white>" + text + "</color>";
            // The comparison uses the wrapped text, so an unchanged caption is neither rewritten
            // nor resent.
            if (sign == null || sign.GetString(ZDOVars.s_text, "") == text) return;
            sign.SetOwner(ZDOMan.GetSessionID());
            sign.Set(ZDOVars.s_text, text);
            ZDOMan.instance.ForceSendZDO(sign.m_uid);
        }

        public static void Message(long playerId, string text)
        {
            foreach (ZNetPeer p in ZNet.instance.GetPeers())
            {
                ZDO ch = p.m_characterID.IsNone() ? null : ZDOMan.instance.GetZDO(p.m_characterID);
                // Every peer whose character matches the player id gets the ShowMessage call.
                if (ch != null && ch.GetLong(ZDOVars.s_playerID, 0L) == playerId)
                    ZRoutedRpc.instance.InvokeRoutedRPC(p.m_uid, "ShowMessage", 2, text);
            }
        }
    }
}
