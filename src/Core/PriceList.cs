/*
 * Holds the default price and exclusion lists, parses config text into prices and name sets, and
 * decides what one item sells for. Catalog text goes through Parse and Excluded text through
 * ParseNames. Quote combines both with the item's own flags and the configured defaults to return
 * a coin amount or a Refusal.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace JunkBuyer.Core
{
    /// <summary>
    /// Immutable pair of an item name and its per-unit coin price, as produced by Parse.
    /// </summary>
    public sealed class Price
    {
        public Price(string item, int coins) { Item = item; Coins = coins; }
        public string Item { get; }
        public int Coins { get; }
    }

    public static class PriceList
    {
        // Прайс по умолчанию.
        public const string Default =
            "Resin:1, LeatherScraps:1, Feathers:1, TrophyBoar:5, TrophyDeer:5, TrophyNeck:5, "
            + "BoneFragments:2, GreydwarfEye:2, AncientSeed:2, "
            + "TrophyGreydwarf:10, TrophyGreydwarfBrute:10, TrophyGreydwarfShaman:10, TrophySkeleton:10, TrophyForestTroll:10, "
            + "Entrails:3, WitheredBone:3, Bloodbag:3, Ooze:3, Guck:3, "
            + "TrophyDraugr:15, TrophyDraugrElite:15, TrophyBlob:15, TrophyLeech:15, TrophySurtling:15, TrophyWraith:15, TrophyAbomination:15, "
            + "FreezeGland:4, TrophyWolf:20, TrophyFenring:20, TrophyHatchling:20, TrophyCultist:20, TrophySGolem:20, TrophyUlv:20, "
            + "Needle:5, TrophyDeathsquito:25, TrophyGoblin:25, TrophyGoblinBrute:25, TrophyGoblinShaman:25, TrophyLox:25, TrophyGrowth:25, "
            + "Mandible:6, RoyalJelly:6, TrophySeeker:30, TrophySeekerBrute:30, TrophyTick:30, TrophyGjall:30, TrophyHare:30, TrophyDvergr:30, "
            + "CharredBone:8, TrophyCharredMelee:40, TrophyCharredArcher:40, TrophyCharredMage:40, TrophyAsksvin:40, TrophyVolture:40, "
            + "TrophyFallenValkyrie:40, TrophyMorgen:40, TrophyBonemawSerpent:40";

        /// <summary>
        /// Quote refuses these names before any price lookup, so an entry here overrides a Catalog
        /// price.
        /// </summary>
        public const string DefaultExcluded =
            "Coins, Copper, Tin, Bronze, Iron, Silver, BlackMetal, FlametalNew, CopperOre, TinOre, CopperScrap, BronzeScrap, IronScrap, "
            + "IronOre, SilverOre, BlackMetalScrap, FlametalOre, FlametalOreNew, TrophyEikthyr, TrophyTheElder, TrophyBonemass, "
            + "TrophyDragonQueen, TrophyGoblinKing, TrophySeekerQueen, TrophyFader, TrophyWrithan";

        public static HashSet<string> ParseNames(string text)
        {
            // Spaces and line breaks also separate names. Matching is case-sensitive, so "iron"
            // does not match "Iron", and repeated names collapse into one.
            return new HashSet<string>((text ?? "").Split(new char[] { ',', ';', ' ', '\n', '\r' }, StringSplitOptions.RemoveEmptyEntries),
                StringComparer.Ordinal);
        }

        // Порядок: исключения, особое, явная цена. Без явной цены штучная вещь с металлом — MetalItem (разборка),
        // иначе ценник самой вещи, а без него стекуемое — по DefaultPrice, штучное — за уровень качества.
        public static Refusal Quote(string prefab, bool stackable, bool special, bool hasMetal, int vanillaValue,
            int quality, IDictionary<string, int> catalog, ISet<string> excluded,
            int defaultPrice, int defaultItemPrice, out int coins)
        {
            coins = 0;
            // Exclusion is checked first and the special flag second, so neither kind of item
            // sells even with a catalog price.
            if (excluded != null && excluded.Contains(prefab)) return Refusal.Excluded;
            if (special) return Refusal.Special;
            int p;
            // A catalog price applies even to a non-stackable item with metal, which would
            // otherwise be refused as MetalItem.
            if (catalog != null && catalog.TryGetValue(prefab, out p)) coins = p;
            else
            {
                if (!stackable && hasMetal) return Refusal.MetalItem;
                // Example: a non-stackable item without metal, with no item value, quality 3 and
                // defaultItemPrice 5 sells for 15. Quality 0 counts as 1.
                if (vanillaValue > 0) coins = vanillaValue;
                else if (stackable) coins = defaultPrice;
                else coins = defaultItemPrice * Math.Max(1, quality);
            }
            // A zero or negative result, such as DefaultPrice 0 for a stackable item, is refused
            // as NotListed with coins reset to 0.
            if (coins <= 0)
            {
                coins = 0;
                return Refusal.NotListed;
            }
            return Refusal.None;
        }

        public static List<Price> Parse(string text, List<string> errors)
        {
            var list = new List<Price>();
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // Unlike ParseNames, spaces do not split entries here, so "Resin: 1" stays one entry
            // and is trimmed.
            foreach (string entry in (text ?? "").Split(new char[] { ',', ';', '\n' }, StringSplitOptions.RemoveEmptyEntries))
            {
                string e = entry.Trim();
                if (e.Length == 0) continue;
                string[] kv = e.Split(':');
                int coins;
                // An entry needs exactly one colon, a non-empty name and an integer price of at
                // least 1. For example, "Resin:0" or "Resin" is reported in errors and skipped.
                if (kv.Length != 2 || kv[0].Trim() == "" || !int.TryParse(kv[1].Trim(), NumberStyles.Integer,
                        CultureInfo.InvariantCulture, out coins) || coins < 1)
                {
                    errors.Add("строка «" + e + "» пропущена: нужно Предмет:цена (цена ≥ 1)");
                    continue;
                }
                string item = kv[0].Trim();
                // Duplicates are detected ignoring case, so "resin:2" after "Resin:1" is reported
                // and the first price is kept.
                if (!seen.Add(item))
                {
                    errors.Add("предмет " + item + " указан повторно, оставлена первая строка");
                    continue;
                }
                list.Add(new Price(item, coins));
            }
            return list;
        }
    }
}
