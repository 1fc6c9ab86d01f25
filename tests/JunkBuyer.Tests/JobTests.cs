/*
 * Drives the plugin end to end through Host. Each test may first seed the config or ledger file,
 * then starts the plugin and deposits items into the world's chests. It then runs frames so the
 * plugin takes a pass, and checks the chest contents, the ledger file, the sign texts, the log and
 * the last chat message. Ledger expectations use Today, so they follow the real clock.
 */
using System.IO;
using Elralix.Admin;
using Elralix.Clock;
using Example;
using JunkBuyer.Core;
using Xunit;

namespace JunkBuyer.Tests
{
    /// <summary>One test a job of ../shared/JOBS.md, through the plugin as the host runs it.</summary>
    public sealed class JobTests : Host
    {
        /// <summary>
        /// Job2 and Job6 compare the ledger's day line to this value. So they hold only while the
        /// plugin counts periods with this 3-hour offset and 240-minute length.
        /// </summary>
        static long Today => DailyLedger.DayOf(RealClock.Now, 3, 240);

        [Fact]
        public void Job1_LoadWritesEveryDefaultAndReadsAnEditedValue()
        {
            // A first start with no config file writes every default, which gives the later edit a
            // CoinLimit line to replace.
            Start();
            Assert.Contains("Junk Buyer 0.2.2 загружен.", Log.ToString());
            string cfg = File.ReadAllText(Cfg);
            Assert.Contains("[Limits]", cfg);
            Assert.Contains("CoinLimit = 500", cfg);
            Assert.Contains("SalvageFraction = 0.5", cfg);

            // Starting again after the edit checks that an edited value is read and kept, not
            // overwritten by the default.
            File.WriteAllText(Cfg, cfg.Replace("CoinLimit = 500", "CoinLimit = 7"));
            Start();
            Assert.Contains("лимиты 7 монет", Log.ToString());
            Assert.Contains("CoinLimit = 7", File.ReadAllText(Cfg));
        }

        [Fact]
        public void Job2_StartDropsUnknownNamesSetsACorruptLedgerAsideAndIsRetried()
        {
            // A ledger that does not parse must be moved aside into a .bad file rather than stop
            // the start for good.
            Directory.CreateDirectory(Path.GetDirectoryName(Ledger));
            File.WriteAllText(Ledger, "garbage\n");
            // Constructing ZNet replaces the network state the plugin reads. With no world name,
            // the first start fails and has to be retried.
            new ZNet(null, true); // a world with no name yet: the start fails
            Start();
            Assert.Contains("запуск не удался", Log.ToString());

            new ZNet("T", true);
            // After the retry, the log reports the unknown names it dropped and the counts of
            // prices, exclusions, metals and localization lines it kept.
            World.Frames(11); // the retry waits a minute
            string log = Log.ToString();
            Assert.Contains("предмета LeatherScraps нет в игре", log);
            Assert.Contains("металла Silver нет в игре", log);
            Assert.Contains("в прайсе 2 предметов, исключено 5, металлов 4", log);
            Assert.Contains("строк русской локализации 11", log);
            Assert.Single(Directory.GetFiles(Path.GetDirectoryName(Ledger), "T.daily.*.bad"));
            // The fresh ledger begins with the current period.
            Assert.StartsWith("day\t" + Today, File.ReadAllText(Ledger));
        }

        [Fact]
        public void Job3_SellPaysCoinsIntoTheChestAndCountsThem()
        {
            Start();
            // Copper is metal, so it stays in the chest and is named in the refusal. The 20 resin
            // and 3 trophies, 23 items, pay 35 coins, and 500 − 35 leaves 465 before the reset.
            World.Deposit(World.SellChest, World.New("Resin", 20), World.New("TrophyBoar", 3), World.New("Copper", 10));
            World.Frames(1);
            Assert.Equal(35, Count(World.SellChest, "Coins"));
            Assert.Equal(0, Count(World.SellChest, "Resin"));
            Assert.Equal(10, Count(World.SellChest, "Copper"));
            // A ledger row holds the player id, coins paid, items salvaged and the player's name,
            // separated by tabs.
            Assert.Contains("Steam_76561198000000001\t35\t0\tBjorn", File.ReadAllText(Ledger));
            Assert.Equal("Скупщик: продано 23, получено монет 35. Осталось до сброса: 465.\n"
                + "Не принято: Медь — металл и трофеи боссов не покупаются.", LastMessage);
        }

        [Fact]
        public void Job4_SalvageReturnsHalfTheMetalAndRefusesClosedPortals()
        {
            Start();
            // The bronze sword at quality 2 spent 8 + 4 bronze, and half of that is 6. The iron
            // sword is refused because Iron's portal is still closed, and loose bronze is not
            // salvaged.
            World.Deposit(World.SalvageChest, World.New("SwordBronze", quality: 2), World.New("SwordIron"),
                World.New("Bronze", 3));
            World.Frames(1);
            Assert.Equal(9, Count(World.SalvageChest, "Bronze")); // 3 left untouched + ½ of 8 + 4
            Assert.Equal(0, Count(World.SalvageChest, "SwordBronze"));
            Assert.Equal(1, Count(World.SalvageChest, "SwordIron"));
            // One item salvaged against the limit of 10 leaves 9.
            Assert.Equal("Скупщик: разобрано 1 → 6 Бронза. Осталось до сброса: 9.\n"
                + "Не принято: Железный меч — портал ещё не пропустит Железо.", LastMessage);
        }

        [Fact]
        public void Job5_SignsShowTheTerms()
        {
            // Only the salvage fraction is set, so 0.3 shows as 30 % while the other terms keep
            // their defaults.
            Start("[Salvage]", "SalvageFraction = 0.3");
            Assert.Equal("<color=white>Скупка: всё, кроме металла · 500 за 4 ч</color>", World.SellSign.GetString(ZDOVars.s_text));
            Assert.Equal("<color=white>Разборка: 30 % металла · 10 вещей за 4 ч</color>", World.SalvageSign.GetString(ZDOVars.s_text));
        }

        [Fact]
        public void Job6_ANewPeriodDropsTheCounters()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Ledger));
            // The row is yesterday's, at the full limits. If the counters were not dropped on
            // start, the sale below would pay nothing.
            File.WriteAllText(Ledger, $"day\t{Today - 1}\nSteam_76561198000000001\t500\t10\tBjorn\n");
            Start();
            // Start rewrites the ledger with only the new day line.
            Assert.Equal($"day\t{Today}\n", File.ReadAllText(Ledger));
            World.Deposit(World.SellChest, World.New("Resin", 5));
            World.Frames(1);
            Assert.Equal(5, Count(World.SellChest, "Coins"));
        }

        [Fact]
        public void Job7_AdminCommandsFromTheFileAndTheChannel()
        {
            Start();
            World.Deposit(World.SellChest, World.New("Resin", 5));
            World.Frames(1);
            string status = null, unknown = null;
            // Replies come back through the callbacks, which fill status and unknown.
            AdminChannel.Send("buyer status", "Admin", "1", a => status = a);
            AdminChannel.Send("buyer nosuchverb", "Admin", "1", a => unknown = a);
            // The command file is deleted once it has been read. Reset names the player by an
            // @-prefixed id.
            File.WriteAllText(World.CommandFile, "reset @Steam_76561198000000001");
            World.Frames(1);

            Assert.Contains("игроков 1, выдано монет 5, разобрано вещей 0", status);
            Assert.Equal("неизвестная команда «nosuchverb»; команды: status, help, reset, ui", unknown);
            Assert.False(File.Exists(World.CommandFile));
            Assert.Contains("счётчики Bjorn (Steam_76561198000000001) сброшены", Log.ToString());
            // No row naming the reset player remains in the ledger.
            Assert.DoesNotContain("Bjorn", File.ReadAllText(Ledger));
        }
    }
}
