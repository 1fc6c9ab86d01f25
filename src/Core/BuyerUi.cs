/*
 * Renders the ledger as admin text: one "player" row per entry with id, name, coins and salvaged
 * count, ordered by name ignoring case, then by id.
 */
using System;
using System.Linq;
using Elralix.Admin;

namespace JunkBuyer.Core
{
    public static class BuyerUi
    {
        public static string Text(DailyLedger ledger)
        {
            string[] rows = ledger.Players.OrderBy(p => p.Value.Name, StringComparer.OrdinalIgnoreCase)
                .ThenBy(p => p.Key, StringComparer.Ordinal)
                .Select(p => AdminUi.Row("player", p.Key, p.Value.Name, p.Value.Coins, p.Value.Salvaged))
                .ToArray();
            return AdminUi.Text(rows);
        }
    }
}
