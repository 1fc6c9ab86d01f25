/*
 * Checks the plugin's rules directly with fixed inputs. PassTests then covers the limit, rollback
 * and portal cases through a running plugin on the example world. The Quote wrapper fixes the
 * catalog, the exclusions and the defaults, so each case varies only the item's flags, value and
 * quality.
 */
using System;
using System.Collections.Generic;
using Example;
using JunkBuyer.Core;
using Xunit;

namespace JunkBuyer.Tests
{
    /// <summary>The rules the jobs rest on: pricing, limits, salvage, the ledger and the texts.</summary>
    public sealed class RuleTests
    {
        /// <summary>
        /// Resin is both listed and excluded. The first Quote case therefore shows that exclusion
        /// is checked before the catalog.
        /// </summary>
        static readonly Dictionary<string, int> Catalog = new Dictionary<string, int> { ["Resin"] = 2, ["Axe"] = 9 };
        static readonly HashSet<string> Excluded = new HashSet<string> { "Resin", "Coins" };

        /// <summary>
        /// By default a stackable item without a price pays 1 coin, and a non-stackable one pays 5
        /// per quality level.
        /// </summary>
        static Refusal Quote(string prefab, bool stackable, bool special, bool metal, int value, int quality, out int coins,
            int defaultPrice = 1, int defaultItemPrice = 5) =>
            PriceList.Quote(prefab, stackable, special, metal, value, quality, Catalog, Excluded, defaultPrice, defaultItemPrice, out coins);

        [Fact]
        public void QuoteTakesExclusionThenCatalogThenMetalThenOwnValueThenDefaults()
        {
            Assert.Equal(Refusal.Excluded, Quote("Resin", true, false, false, 0, 1, out _));
            Assert.Equal(Refusal.Special, Quote("Stone", true, true, false, 0, 1, out _));
            // Axe is metal but listed at 9, so the catalog wins over the metal refusal. Sword is
            // metal and unlisted, so it is refused before its own value of 30 is reached.
            Assert.Equal(Refusal.None, Quote("Axe", false, false, true, 0, 1, out int coins));
            Assert.Equal(9, coins);
            Assert.Equal(Refusal.MetalItem, Quote("Sword", false, false, true, 30, 1, out _));
            // Ruby has no listing and pays its own value of 20.
            Assert.Equal(Refusal.None, Quote("Ruby", true, false, false, 20, 1, out coins));
            Assert.Equal(20, coins);
            // A stackable item at quality 3 still pays the flat default of 1, while the Club pays
            // 5 × 3 = 15.
            Assert.Equal(Refusal.None, Quote("Stone", true, false, false, 0, 3, out coins));
            Assert.Equal(1, coins);
            Assert.Equal(Refusal.None, Quote("Club", false, false, false, 0, 3, out coins));
            Assert.Equal(15, coins);
            // A default of zero means no price at all. It is reported as NotListed with 0 coins.
            Assert.Equal(Refusal.NotListed, Quote("Stone", true, false, false, 0, 1, out coins, defaultPrice: 0));
            Assert.Equal(0, coins);
        }

        [Fact]
        public void ParseDropsMalformedAndRepeatedEntries()
        {
            var errors = new List<string>();
            // The seven errors are: Stone lacks a price, Wood and Flint are not positive, Bone is
            // not a number, A:1:2 has two colons, :3 has no name, and resin repeats Resin ignoring
            // case. A ';' also separates entries, and spaces around the colon are trimmed.
            List<Price> prices = PriceList.Parse("Resin:1, Stone, Wood:0, Flint:-2, Bone:x, A:1:2, :3, resin:5; Feathers : 4", errors);
            Assert.Equal(new[] { "Resin:1", "Feathers:4" }, prices.ConvertAll(p => p.Item + ":" + p.Coins));
            Assert.Equal(7, errors.Count);
        }

        [Fact]
        public void SellableStopsAtTheCoinsLeft()
        {
            // At 3 coins each with 20 coins left, floor(20 / 3) = 6 of the 10 sell. With 100 left
            // the sale is capped at the stack, and with 2 left or a negative balance none sell.
            Assert.Equal(6, SellRules.Sellable(10, 3, 20));
            Assert.Equal(10, SellRules.Sellable(10, 3, 100));
            Assert.Equal(0, SellRules.Sellable(10, 3, 2));
            Assert.Equal(0, SellRules.Sellable(10, 3, -5));
        }

        [Fact]
        public void SalvageCountsUpgradesRoundsDownAndRefusesInOrder()
        {
            // Level 1 costs 8 and each further level costs 4, so quality 3 spent 8 + 4 + 4 = 16.
            // Quality 0 counts as level 1.
            Func<int, int> bronze = level => level == 1 ? 8 : 4;
            Assert.Equal(16, SalvageRules.Spent(bronze, 3));
            Assert.Equal(8, SalvageRules.Spent(bronze, 0));
            // Yield rounds down, so 7 × 0.5 = 3.5 gives 3. A fraction above 1 returns only what
            // was spent, and NaN returns nothing.
            Assert.Equal(3, SalvageRules.Yield(7, 0.5));
            Assert.Equal(3, SalvageRules.Yield(10, 0.3));
            Assert.Equal(10, SalvageRules.Yield(10, 2));
            Assert.Equal(0, SalvageRules.Yield(10, double.NaN));

            Func<string, bool> open = metal => metal != "Iron";
            var none = new Dictionary<string, int>();
            var tooLittle = new Dictionary<string, int> { ["Bronze"] = 0 };
            var iron = new Dictionary<string, int> { ["Bronze"] = 2, ["Iron"] = 5 };
            // Check refuses in this order: stackable, special, no metal, a metal that yields 0,
            // then a metal whose portal is closed. The iron map passes the first four checks, so
            // only the portal stops it.
            Assert.Equal(Refusal.Stackable, SalvageRules.Check(true, true, iron, open));
            Assert.Equal(Refusal.Special, SalvageRules.Check(false, true, iron, open));
            Assert.Equal(Refusal.NoMetal, SalvageRules.Check(false, false, none, open));
            Assert.Equal(Refusal.NothingBack, SalvageRules.Check(false, false, tooLittle, open));
            Assert.Equal(Refusal.PortalClosed, SalvageRules.Check(false, false, iron, open));
            Assert.Equal("Iron", SalvageRules.FirstClosed(iron, open));
            Assert.Equal(Refusal.None, SalvageRules.Check(false, false, iron, metal => true));
        }

        [Fact]
        public void LedgerRoundTripsRejectsMalformedFilesAndCountsPeriodsFromTheOffset()
        {
            // A tab and a newline in the name become spaces on the round trip. The second For,
            // given an empty name, keeps the earlier name.
            var ledger = new DailyLedger { Day = 42 };
            ledger.For("Steam_1", "Bjorn\tthe\nBold").Coins = 35;
            ledger.For("Steam_1", "").Salvaged = 2;
            DailyLedger back = DailyLedger.Parse(ledger.Serialize());
            Assert.Equal(42, back.Day);
            Assert.Equal(35, back.Players["Steam_1"].Coins);
            Assert.Equal(2, back.Players["Steam_1"].Salvaged);
            Assert.Equal("Bjorn the Bold", back.Players["Steam_1"].Name);
            // An empty file parses to day -1 rather than throwing.
            Assert.Equal(-1, DailyLedger.Parse("").Day);

            // Four cases throw: a missing day line, a non-numeric day, a row with too few fields
            // and a non-numeric count.
            Assert.Throws<FormatException>(() => DailyLedger.Parse("garbage"));
            Assert.Throws<FormatException>(() => DailyLedger.Parse("day\tx"));
            Assert.Throws<FormatException>(() => DailyLedger.Parse("day\t1\nSteam_1\t5\tBjorn"));
            Assert.Throws<FormatException>(() => DailyLedger.Parse("day\t1\nSteam_1\tfive\t0\tBjorn"));

            // The expected values fit floor((seconds + offset hours × 3600) / (period minutes ×
            // 60)). For example, 10800 / 14400 = 0.75 gives 0, 14400 / 14400 gives 1, and an
            // offset of -1 gives -3600 / 14400, which is -1.
            Assert.Equal(0, DailyLedger.DayOf(0, 3, 240)); // 03:00 server time, period from 00:00
            Assert.Equal(1, DailyLedger.DayOf(3600, 3, 240)); // 04:00 starts the next
            Assert.Equal(-1, DailyLedger.DayOf(0, -1, 240));
            // PeriodStart inverts DayOf: 1 × 14400 − 10800 = 3600.
            Assert.Equal(3600, DailyLedger.PeriodStart(1, 3, 240));
            Assert.Equal(1, DailyLedger.DayOf(DailyLedger.PeriodStart(1, 3, 240), 3, 240));
        }

        [Fact]
        public void TextsNameThePeriodAndCutSignsToFiftyCharacters()
        {
            // Zero hours gives the generic word. Anything under a minute shows as 1 мин, and
            // fractions of an hour use a comma decimal.
            Assert.Equal("период", BuyerTexts.Period(0));
            Assert.Equal("1 мин", BuyerTexts.Period(0.001));
            Assert.Equal("15 мин", BuyerTexts.Period(0.25));
            Assert.Equal("1,5 ч", BuyerTexts.Period(1.5));
            Assert.Equal("4 ч", BuyerTexts.Period(4));

            // The largest coin limit and a long period overflow the sign. It is cut to SignLimit
            // characters, ending in an ellipsis.
            string sign = BuyerTexts.SellSign(int.MaxValue, 1234.5678);
            Assert.Equal(BuyerTexts.SignLimit, sign.Length);
            Assert.Equal("Скупка: всё, кроме металла · 2147483647 за 1234,5…", sign);
        }
    }

    /// <summary>The limits and refusals of a pass, through the plugin on the example's world.</summary>
    public sealed class PassTests : Host
    {
        [Fact]
        public void CoinLimitStopsASaleHalfWay()
        {
            // A limit of 10 coins buys 10 of the 20 resin. The trophies are refused because
            // nothing is left for them.
            Start("[Limits]", "CoinLimit = 10");
            World.Deposit(World.SellChest, World.New("Resin", 20), World.New("TrophyBoar", 3));
            World.Frames(1);
            Assert.Equal(10, Count(World.SellChest, "Resin"));
            Assert.Equal(3, Count(World.SellChest, "TrophyBoar"));
            Assert.Equal(10, Count(World.SellChest, "Coins"));
            Assert.EndsWith("Не принято: Трофей: вепрь — лимит до сброса исчерпан.", LastMessage);
        }

        [Fact]
        public void NoRoomForTheCoinsPutsTheChestBackAsItWasAfterTheLastSale()
        {
            // Coins in stacks of 5: the boar's 5 take its freed slot, the resin's 20 need four slots.
            ObjectDB.instance.GetItemPrefab("Coins").GetComponent<ItemDrop>().m_itemData.m_shared.m_maxStackSize = 5;
            // The stack size is changed on the item database before Start, so the pass sees coins
            // in stacks of 5.
            Start();
            // The copper fills the other slots. The boar's 5 coins fit, but the resin's 20 do not,
            // so only the resin sale is undone and the chest stays as it was after the boar.
            World.Deposit(World.SellChest, World.New("TrophyBoar"), World.New("Resin", 20), World.New("Copper", 180));
            World.Frames(1);
            Assert.Equal(5, Count(World.SellChest, "Coins"));
            Assert.Equal(0, Count(World.SellChest, "TrophyBoar"));
            Assert.Equal(20, Count(World.SellChest, "Resin"));
            Assert.Equal(180, Count(World.SellChest, "Copper"));
            Assert.EndsWith("Не принято: Смола — в сундуке нет места для оплаты.", LastMessage);
        }

        [Fact]
        public void ThePortalKeyOpensIronForSalvage()
        {
            // The global key is set before Start. With it the Iron portal counts as open, so the
            // iron sword is salvaged for 10 Iron.
            ZoneSystem.instance.SetGlobalKey("defeated_bonemass");
            Start();
            World.Deposit(World.SalvageChest, World.New("SwordIron"));
            World.Frames(1);
            Assert.Equal(10, Count(World.SalvageChest, "Iron"));
            Assert.Equal(0, Count(World.SalvageChest, "SwordIron"));
        }
    }
}
