/*
 * Builds the Russian player-facing strings of the buyer: the two sign captions, the reports after
 * selling or salvaging, and a refusal line for each Refusal value. Numbers are printed with the
 * invariant culture and periods in minutes or hours. Sign captions pass through Fit, so they never
 * exceed SignLimit characters.
 */
using System;
using System.Globalization;
using Elralix.Admin;

namespace JunkBuyer.Core
{
    public static class BuyerTexts
    {
        /// <summary>
        /// Upper bound on caption length: Fit cuts longer text to 49 characters plus an ellipsis,
        /// so the result is exactly 50.
        /// </summary>
        public const int SignLimit = 50;

        public static string SellSign(int coinLimit, double resetHours)
        {
            return Fit($"Скупка: всё, кроме металла · {N(coinLimit)} за {Period(resetHours)}");
        }

        public static string SalvageSign(double fraction, int limit, double resetHours)
        {
            return Fit($"Разборка: {Share(fraction)} металла · {N(limit)} вещей за {Period(resetHours)}");
        }

        // Часы с долями как в конфиге, ниже часа — минуты.
        public static string Period(double hours)
        {
            if (double.IsNaN(hours) || hours <= 0) return "период";
            // Below one hour the value is in minutes, rounded and at least 1. For example, 0.25
            // gives "15 мин" and 0.001 rounds to 0, which becomes "1 мин".
            if (hours < 1) return Math.Max(1, (int)Math.Round(hours * 60)).ToString(CultureInfo.InvariantCulture) + " мин";
            // At one hour or more it shows up to two decimals with a comma separator: 1.5 gives
            // "1,5 ч" and 4 gives "4 ч".
            return Math.Round(hours, 2).ToString("0.##", CultureInfo.InvariantCulture).Replace('.', ',') + " ч";
        }

        /// <summary>
        /// The remaining allowance is clamped at zero, so an overspent limit never prints a
        /// negative count.
        /// </summary>
        public static string Sold(int items, int coins, int left)
            => $"Скупщик: продано {N(items)}, получено монет {N(coins)}. Осталось до сброса: {N(Math.Max(0, left))}.";
        public static string Salvaged(int items, string metals, int left)
            => $"Скупщик: разобрано {N(items)} → {metals}. Осталось до сброса: {N(Math.Max(0, left))}.";

        public static string Refused(Refusal r, string item, string detail)
        {
            string why;
            switch (r)
            {
                case Refusal.NotListed: why = "Скупщик такое не берёт"; break;
                case Refusal.Excluded: why = "металл и трофеи боссов не покупаются"; break;
                case Refusal.MetalItem: why = "в ней металл — положи в сундук разборки"; break;
                case Refusal.Limit: why = "лимит до сброса исчерпан"; break;
                case Refusal.Full: why = "в сундуке нет места для оплаты"; break;
                case Refusal.Stackable: why = "разбираются только оружие, броня и инструменты"; break;
                case Refusal.Special: why = "особая вещь, не принимается"; break;
                case Refusal.NoMetal: why = "в ней нет металла"; break;
                case Refusal.PortalClosed: why = "портал ещё не пропустит " + detail; break;
                case Refusal.NothingBack: why = "металла слишком мало"; break;
                // Refusal.None, or any value not listed above, gives an empty string instead of a
                // message.
                default: return "";
            }
            return $"Не принято: {item} — {why}.";
        }

        private static string Share(double f)
        {
            // Within 1e-6, a half, a quarter and three quarters get fraction glyphs. Anything else
            // becomes a rounded percentage, so 0.3 gives "30 %".
            if (Math.Abs(f - 0.5) < 1e-6) return "½";
            if (Math.Abs(f - 0.25) < 1e-6) return "¼";
            if (Math.Abs(f - 0.75) < 1e-6) return "¾";
            return Math.Round(f * 100).ToString(CultureInfo.InvariantCulture) + " %";
        }
        private static string N(int n) { return n.ToString(CultureInfo.InvariantCulture); }
        private static string Fit(string s) { return s.Length <= SignLimit ? s : s.Substring(0, SignLimit - 1) + "…"; }
    }
}
