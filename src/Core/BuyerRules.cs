using System;
using System.Collections.Generic;
using System.Linq;

namespace JunkBuyer.Core
{
    public enum Refusal
    {
        None,
        NotListed,     // цена не определена
        Excluded,      // в исключениях: деньги, руда и слитки
        MetalItem,     // штучная вещь с металлом — деньгами её не берём
        Limit,
        Full,
        Stackable,     // разборка: стекуемое не разбирается
        Special,       // особая вещь
        NoMetal,       // в рецепте нет металла
        PortalClosed,  // металл этого рецепта ещё не пройдёт через портал
        NothingBack    // доля меньше единицы металла рецепта
    }

    // Служебная логика скупки без объектов игры.
    public static class SellRules
    {
        // Сколько штук принять: не больше стопки и не больше, чем позволяет остаток монет до сброса.
        public static int Sellable(int stack, int price, int coinsLeft)
        {
            if (stack <= 0 || price <= 0 || coinsLeft <= 0) return 0;
            // Integer division rounds down. Example: stack 10, price 3, 20 coins left gives 6.
            return Math.Min(stack, coinsLeft / price);
        }
    }

    // Металлы — какими возвращается разборка.
    public static class Metals
    {
        public const string Default = "Copper, Tin, Bronze, Iron, Silver, BlackMetal, FlametalNew";

        public static HashSet<string> Parse(string text)
        {
            return new HashSet<string>((text ?? "").Split(new char[] { ',', ';', ' ', '\n' }, StringSplitOptions.RemoveEmptyEntries),
                StringComparer.Ordinal);
        }

        // Ключ события, после которого металл проходит через портал.
        public static string PortalKey(string metal)
        {
            switch (metal)
            {
                case "Copper": case "Bronze": case "Tin": return "defeated_gdking";
                case "Iron": return "defeated_bonemass";
                case "Silver": return "defeated_dragon";
                case "BlackMetal": return "defeated_goblinking";
                case "FlametalNew": return "defeated_fader";
                default: return null;
            }
        }
    }

    // Разборка: сколько металла вернёт предмет по его рецепту с улучшениями; округление — вниз.
    public static class SalvageRules
    {
        public static int Spent(Func<int, int> amountAtLevel, int quality)
        {
            int spent = 0;
            // Sums the recipe amount for every level up to quality; quality 0 or less counts as
            // level 1.
            for (int level = 1; level <= Math.Max(1, quality); level++) spent += amountAtLevel(level);
            return spent;
        }

        public static int Yield(int spent, double fraction)
        {
            if (spent <= 0 || double.IsNaN(fraction) || fraction <= 0) return 0;
            // The small epsilon keeps products like 0.5 × 6 from flooring to 2; fractions above 1
            // are capped. Example: 7 × 0.5 gives 3.
            return (int)Math.Floor(spent * Math.Min(fraction, 1.0) + 1e-6);
        }

        public static string FirstClosed(IDictionary<string, int> yields, Func<string, bool> portalOpen)
        {
            // Depends on the dictionary's enumeration order when several metals are closed.
            return yields.Where(p => p.Value > 0 && !portalOpen(p.Key)).Select(p => p.Key).FirstOrDefault();
        }

        // Порядок отказов: стекуемое — особое — нет металла — нечего вернуть — металл закрыт — Refusal.None.
        public static Refusal Check(bool stackable, bool special, IDictionary<string, int> yields, Func<string, bool> portalOpen)
        {
            if (stackable) return Refusal.Stackable;
            if (special) return Refusal.Special;
            // Refusals are ordered so the message names the most basic reason first.
            if (yields.Count == 0) return Refusal.NoMetal;
            if (yields.Values.All(v => v <= 0)) return Refusal.NothingBack;
            if (FirstClosed(yields, portalOpen) != null) return Refusal.PortalClosed;
            return Refusal.None;
        }
    }

    // Роли сундуков и табличек скупщика.
    public static class BuyerRoles
    {
        public const string Prefix = "buyer.";
        public const string SellChest = "buyer.chest.sell";
        public const string SellSign = "buyer.sign.sell";
        public const string SalvageChest = "buyer.chest.salvage";
        public const string SalvageSign = "buyer.sign.salvage";
    }
}
