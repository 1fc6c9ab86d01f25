/*
 * Keeps per-player coin and salvage totals for the current reset period and stores them as
 * tab-separated text. Callers compute a period number with DayOf, then call Roll, where a new
 * number wipes all totals, and then fetch or create entries with For. Serialize and Parse
 * round-trip this state; Clean strips tabs and line breaks so that each row keeps four fields.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace JunkBuyer.Core
{
    public sealed class LedgerEntry
    {
        public int Coins;
        public int Salvaged;
        public string Name = "";
    }

    // Лимиты скупки по периодам. Номер периода считается от полуночи UTC со смещением из конфига.
    public sealed class DailyLedger
    {
        /// <summary>
        /// -1 marks a ledger that has never rolled; parsing empty text also leaves it at -1.
        /// </summary>
        public long Day = -1;
        public readonly Dictionary<string, LedgerEntry> Players = new Dictionary<string, LedgerEntry>(StringComparer.Ordinal);

        public static long DayOf(double realSeconds, double offsetHours, double dayMinutes)
        {
            // Period length in seconds, at least one minute. Example: 10:00 UTC is 36000 s; an
            // offset of 3 h and 240-minute periods give (36000 + 10800) / 14400 = 3.25, floored to
            // period 3.
            double day = Math.Max(1, dayMinutes) * 60.0;
            return (long)Math.Floor((realSeconds + offsetHours * 3600.0) / day);
        }

        // Старт периода по его номеру — обратная DayOf.
        public static double PeriodStart(long day, double offsetHours, double dayMinutes)
        {
            // With the same settings, period 3 starts at 3 × 14400 − 10800 = 32400 s, and DayOf
            // maps that value back to 3.
            return day * (Math.Max(1, dayMinutes) * 60.0) - offsetHours * 3600.0;
        }

        public void Roll(long day)
        {
            // Any different number clears every entry, including a smaller number.
            if (day != Day) { Day = day; Players.Clear(); }
        }

        public LedgerEntry For(string id, string name)
        {
            LedgerEntry e;
            if (!Players.TryGetValue(id, out e)) { e = new LedgerEntry(); Players[id] = e; }
            // An empty name keeps the stored one, so calls without a name do not erase it.
            if (!string.IsNullOrEmpty(name)) e.Name = Clean(name);
            return e;
        }

        public string Serialize()
        {
            var sb = new StringBuilder();
            sb.Append("day\t").Append(Day.ToString(CultureInfo.InvariantCulture)).Append('\n');
            foreach (var p in Players)
                sb.Append(Clean(p.Key)).Append('\t').Append(p.Value.Coins.ToString(CultureInfo.InvariantCulture))
                    .Append('\t').Append(p.Value.Salvaged.ToString(CultureInfo.InvariantCulture))
                    .Append('\t').Append(Clean(p.Value.Name)).Append('\n');
            return sb.ToString();
        }

        public static DailyLedger Parse(string text)
        {
            var l = new DailyLedger();
            string[] lines = (text ?? "").Replace("\r", "").Split(new char[] { '\n' }, StringSplitOptions.RemoveEmptyEntries);
            if (lines.Length == 0) return l;
            string[] head = lines[0].Split('\t');
            // The first non-empty line must be "day", a tab and an integer; otherwise a
            // FormatException is thrown.
            if (head.Length != 2 || head[0] != "day" || !long.TryParse(head[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out l.Day))
                throw new FormatException("нет строки day");
            for (int i = 1; i < lines.Length; i++)
            {
                string[] row = lines[i].Split('\t');
                int coins, salvaged;
                if (row.Length != 4 || row[0] == "" || !int.TryParse(row[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out coins)
                    || !int.TryParse(row[2], NumberStyles.Integer, CultureInfo.InvariantCulture, out salvaged))
                    throw new FormatException("строка " + (i + 1));
                // A repeated id overwrites the earlier row.
                l.Players[row[0]] = new LedgerEntry { Coins = coins, Salvaged = salvaged, Name = row[3] };
            }
            return l;
        }

        private static string Clean(string s) { return (s ?? "").Replace('\t', ' ').Replace('\n', ' ').Replace("\r", ""); }
    }
}
