/*
 * Runs a junk buyer on the server with two chests: items left in the sell chest are exchanged for
 * coins, and items left in the salvage chest are exchanged for a share of the metal in their
 * recipe. Both are capped per player for each reset period. Load must run first: it stores the
 * price, exclusion and metal tables, picks a counter file for the current world and reads the
 * ledger from it. Each Tick then rolls the period, rewrites the sign texts and passes each chest
 * through Guard and Process, which work out the depositor, run Sell or Salvage on the loaded
 * inventory, save the ledger before writing the chest back, and message the player. CheckCommand
 * and Handle answer admin commands from a file or a caller.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using BepInEx;
using JunkBuyer.Core;
using Elralix.Admin;
using Elralix.Clock;
using UnityEngine;

namespace JunkBuyer;

internal static class Buyer
{
    /// <summary>
    /// Per-period counters keyed by depositor id; replaced by Load and rolled by Tick when the
    /// period changes.
    /// </summary>
    static DailyLedger _ledger = new();
    static Dictionary<string, int> _prices = new();
    static HashSet<string> _excluded = new();
    static HashSet<string> _metals = new();
    static string _path;
    /// <summary>
    /// Chest id to "revision:day". A matching key means neither the chest contents nor the period
    /// changed since the last pass, so Process skips it; a new period alone makes every key differ.
    /// </summary>
    static readonly Dictionary<ZDOID, string> Handled = new();
    static readonly DateTime Epoch = new(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);
    /// <summary>
    /// Depositor last reported for each chest while another peer owned it; FindDepositor falls back
    /// on it once this peer owns the chest.
    /// </summary>
    static readonly Dictionary<ZDOID, Depositor> Last = new();
    /// <summary>
    /// Keeps the missing-chest message to one log line until both chests are found again, which
    /// clears it.
    /// </summary>
    static bool _stallMissingReported;

    public static void Load(Dictionary<string, int> prices, HashSet<string> excluded,
        HashSet<string> metals)
    {
        _prices = prices;
        _excluded = excluded;
        _metals = metals;
        // The counter file lives in a folder named after the plugin Guid inside the config path;
        // CreateDirectory does nothing if the folder exists.
        var dir = Path.Combine(Paths.ConfigPath, Plugin.Guid);
        Directory.CreateDirectory(dir);
        // Splitting on every character the platform forbids in file names and joining the pieces
        // drops those characters, so on Windows a world named "a:b" gives "ab.daily".
        var name = string.Concat(ZNet.instance.GetWorldName().Split(Path.GetInvalidFileNameChars()));
        _path = Path.Combine(dir, name + ".daily");
        try
        {
            // A missing file starts an empty ledger. Only a FormatException from Parse is caught
            // here; other read errors leave Load.
            _ledger = File.Exists(_path) ? DailyLedger.Parse(File.ReadAllText(_path)) : new DailyLedger();
        }
        catch (FormatException e)
        {
            // Битый файл откладывается, а не перезаписывается поверх.
            File.Move(_path, _path + "." + DateTime.UtcNow.ToString("yyyyMMddHHmmss") + ".bad");
            _ledger = new DailyLedger();
            Plugin.Log.LogWarning("Скупщик: файл счётчиков повреждён (" + e.Message +
                ") — отложен как .bad, счёт заново.");
        }
        Plugin.Log.LogInfo($"Скупщик: период {_ledger.Day}, игроков в счётчиках {_ledger.Players.Count}.");
    }

    /// Атомарно (через .tmp): оборванная запись не портит прежний файл счётчиков.
    static bool Save()
    {
        try
        {
            // The counters are written to a side file first. Replace swaps it in, while the very
            // first save uses Move because Replace needs an existing target.
            var tmp = _path + ".tmp";
            File.WriteAllText(tmp, _ledger.Serialize());
            if (File.Exists(_path)) File.Replace(tmp, _path, null);
            else File.Move(tmp, _path);
            // Returns false rather than throwing, so Process can roll back its in-memory counters
            // and Reset can report the failure.
            return true;
        }
        catch (Exception e)
        {
            Plugin.Log.LogError("Скупщик: счётчики не сохранены: " + e.Message);
            return false;
        }
    }

    /// Чья вещь лежит в сундуке.
    static bool FindDepositor(ZDO chest, out Depositor d)
    {
        d = new Depositor();
        // When this peer owns the chest ZDO, Stall.Depositor is not used. The depositor recorded
        // earlier is reused only if Stall.Online still finds that player, refreshing Id and Name;
        // with no record the result is false and the chest waits.
        if (chest.GetOwner() == ZDOMan.GetSessionID())
        {
            // Свой сундук: нас нельзя попросить имя у нас самих — берём последнее.
            if (!Last.TryGetValue(chest.m_uid, out var last)) return false;
            if (!Stall.Online(last.PlayerId, out var id, out var name)) return false;
            last.Id = id; last.Name = name; d = last;
            return true;
        }
        if (!Stall.Depositor(chest, out var depositorId, out var playerId, out var playerName)) return false;
        d = new Depositor { Id = depositorId, PlayerId = playerId, Name = playerName };
        // Cached so the own-chest branch above has someone to fall back on.
        Last[chest.m_uid] = d;
        return true;
    }

    /// <summary>
    /// Period index from real time, the reset offset in hours and the period length in minutes,
    /// e.g. ResetHours 24 gives 1440 minutes.
    /// </summary>
    static long Today() => DailyLedger.DayOf(RealClock.Now, Plugin.ResetOffsetHours.Value,
        Plugin.ResetHours.Value * 60d);

    /// С сервера: прилавки и их надписи.
    public static void Tick()
    {
        var day = Today();
        if (day != _ledger.Day)
        {
            // Roll resets the counters for the new period; the new day also changes every Handled
            // key, so all chests are looked at again.
            _ledger.Roll(day);
            Save();
            Plugin.Log.LogInfo($"Скупщик: новый период {day}, лимиты сброшены.");
        }

        var stalls = Stall.Find();
        var haveSell = stalls.TryGetValue(BuyerRoles.SellChest, out var sell);
        var haveSalvage = stalls.TryGetValue(BuyerRoles.SalvageChest, out var salvage);
        if (!haveSell || !haveSalvage)
        {
            if (!_stallMissingReported)
            {
                _stallMissingReported = true;
                // Present roles become null and are filtered out, so with only the salvage chest
                // missing the message names that role alone.
                var missing = string.Join(", ", new[]
                {
                    haveSell ? null : BuyerRoles.SellChest,
                    haveSalvage ? null : BuyerRoles.SalvageChest,
                }.Where(r => r != null));
                Plugin.Log.LogInfo($"Скупщик: в Чертоге славы (Portal Hall 0.2.3) не найдено: {missing} — жду.");
            }
        }
        else _stallMissingReported = false;

        // The signs are looked up without checking and get fresh texts from the current config
        // values on every tick.
        stalls.TryGetValue(BuyerRoles.SellSign, out var signSell);
        stalls.TryGetValue(BuyerRoles.SalvageSign, out var signSalvage);
        Stall.SetSign(signSell, BuyerTexts.SellSign(Plugin.CoinLimit.Value, Plugin.ResetHours.Value));
        Stall.SetSign(signSalvage, BuyerTexts.SalvageSign(
            Plugin.SalvageFraction.Value, Plugin.SalvageLimit.Value, Plugin.ResetHours.Value));
        // A chest that is present is still processed even when the other one is missing.
        if (haveSell) Guard(sell, true, day);
        if (haveSalvage) Guard(salvage, false, day);
    }

    /// Разбор одного сундука: ошибка не проваливается выше, а сундук отмечается
    /// обработанным, чтобы не разбираться заново в каждом тике.
    static void Guard(ZDO chest, bool selling, long day)
    {
        try
        {
            Process(chest, selling, day);
        }
        catch (Exception e)
        {
            // A failing chest is marked with the current key, so the same contents are not retried
            // every tick; a change of contents or of period retries it.
            Handled[chest.m_uid] = chest.DataRevision + ":" + day;
            Plugin.Log.LogError($"Скупщик: ошибка в сундуке {(selling ? "скупки" : "разборки")}: {e}");
        }
    }

    static void Process(ZDO chest, bool selling, long day)
    {
        // in_use ставит контейнер при открытии: закрывать то, что открыли, не наше дело.
        if (chest.GetInt(ZDOVars.s_inUse, 0) == 1) return;
        var bytes = chest.GetByteArray(ZDOVars.s_items);
        // Nothing is marked here, so a chest that is empty now is checked again on later ticks.
        if (bytes == null || bytes.Length == 0) return;
        var key = chest.DataRevision + ":" + day;
        if (Handled.TryGetValue(chest.m_uid, out var done) && done == key) return;
        // An unknown depositor leaves the chest unmarked, so the next tick tries again.
        if (!FindDepositor(chest, out var found)) return; // не своя ZDO — ждём

        var sender = found.Id;
        var name = found.Name;
        var from = found.PlayerId;
        var inventory = Stall.Load(chest, bytes);
        // Contents that Stall.Load could not read are marked handled and left untouched.
        if (inventory == null) { Handled[chest.m_uid] = key; return; }

        var entry = _ledger.For(sender, name);
        // Counter values before the pass, restored if Sell or Salvage throws or the ledger cannot
        // be saved.
        var coins0 = entry.Coins;
        var salvaged0 = entry.Salvaged;
        Outcome outcome;
        try
        {
            outcome = selling ? Sell(inventory, entry) : Salvage(inventory, entry);
        }
        catch
        {
            entry.Coins = coins0;
            entry.Salvaged = salvaged0;
            throw;
        }
        if (outcome.Items > 0)
        {
            // Сундук возвращается только ПОСЛЕ счёта: иначе то, что было видно игроку,
            // могло бы исчезнуть без учёта — и в обратном порядке монеты без вещей.
            if (!Save())
            {
                // After a failed save the chest is neither written back nor marked, so the same
                // contents are tried again next tick.
                entry.Coins = coins0;
                entry.Salvaged = salvaged0;
                return;
            }
            Stall.Save(chest, inventory);
            Plugin.Log.LogInfo(selling
                ? $"Скупщик: {name} ({sender}) продал {outcome.Items} за {outcome.Coins} монет; " +
                  $"за период {entry.Coins}/{Plugin.CoinLimit.Value}."
                : $"Скупщик: {name} ({sender}) разобрал {outcome.Items} → {string.Join(", ", outcome.Metal.Select(m => m.Value + " " + m.Key))}; " +
                  $"за период {entry.Salvaged}/{Plugin.SalvageLimit.Value}.");
        }

        // The result line and the refusal line can both appear: selling three items and refusing a
        // fourth sends two lines in one message.
        var lines = new List<string>();
        if (outcome.Items > 0)
        {
            lines.Add(selling
                ? BuyerTexts.Sold(outcome.Items, outcome.Coins, Plugin.CoinLimit.Value - entry.Coins)
                : BuyerTexts.Salvaged(outcome.Items, string.Join(", ",
                    outcome.Metal.Select(m => m.Value + " " + ItemNames.Of(m.Key))),
                    Plugin.SalvageLimit.Value - entry.Salvaged));
        }

        if (outcome.Refusal != Refusal.None)
            lines.Add(BuyerTexts.Refused(outcome.Refusal, outcome.RefusedItem, outcome.RefusedDetail));
        // The message goes to the depositor's PlayerId, while the ledger is keyed by the string
        // Id.
        if (lines.Count > 0) Stall.Message(from, string.Join("\n", lines));

        // Отказ отмечается как и выдача: иначе сундук перерабатывался бы в каждом тике.
        Handled[chest.m_uid] = chest.DataRevision + ":" + day;
    }

    /// <summary>
    /// Totals for one pass over one chest. Refuse keeps only the first refusal, so the message
    /// names the first item turned down.
    /// </summary>
    sealed class Outcome
    {
        public int Items;
        public int Coins;
        public readonly Dictionary<string, int> Metal = new();
        public Refusal Refusal = Refusal.None;
        public string RefusedItem = "";
        public string RefusedDetail = "";

        public void Refuse(Refusal r, ItemDrop.ItemData item, string detail = "")
        {
            if (Refusal != Refusal.None) return;
            Refusal = r;
            RefusedItem = Buyer.Name(item);
            RefusedDetail = detail;
        }
    }

    /// <summary>
    /// PlayerId addresses messages and Id keys the ledger; Name is shown in logs and messages.
    /// </summary>
    sealed class Depositor
    {
        public long PlayerId;
        public string Id = "";
        public string Name = "";
    }

    static Outcome Sell(Inventory inventory, LedgerEntry entry)
    {
        var outcome = new Outcome();
        var coin = ObjectDB.instance.GetItemPrefab("Coins");
        // The loop walks a copy of the item list because the same inventory loses items and gains
        // coins while it runs.
        foreach (var item in inventory.GetAllItems().ToList())
        {
            var prefab = item.m_dropPrefab != null ? item.m_dropPrefab.name : "";
            // A snapshot and counter copies are taken for each item, so an error undoes only that
            // item's step.
            var before = Stall.Snapshot(inventory);
            var coins0 = entry.Coins; var items0 = outcome.Items; var outCoins0 = outcome.Coins;
            try
            {
            if (prefab == "Coins") continue; // своя валюта ничего не стоит
            var stackable = item.m_shared.m_maxStackSize > 1;
            // Any custom data marks the item as a container for pricing.
            var container = item.m_customData != null && item.m_customData.Count > 0;
            // Quote either refuses or sets the unit price; the metal check is only made for items
            // that do not stack.
            var refused = PriceList.Quote(prefab, stackable, container,
                !stackable && HasMetal(item), item.m_shared.m_value,
                item.m_quality, _prices, _excluded,
                Plugin.DefaultPrice.Value, Plugin.DefaultItemPrice.Value, out var price);
            if (refused != Refusal.None)
            {
                outcome.Refuse(refused, item);
                continue;
            }
            // Takes the number of units SellRules.Sellable allows for the stack size, unit price
            // and coins left in the period; zero becomes a Limit refusal.
            var take = SellRules.Sellable(item.m_stack, price, Plugin.CoinLimit.Value - entry.Coins);
            if (take == 0)
            {
                outcome.Refuse(Refusal.Limit, item);
                continue;
            }
            // A full take removes the item; a partial take shrinks the stack and leaves the rest
            // in the chest.
            if (take == item.m_stack) inventory.RemoveItem(item);
            else item.m_stack -= take;
            // Деньги только туда, где они влезли: основной ящик не резиновый.
            if (!Stall.AddAll(inventory, coin, take * price))
            {
                // Укладка монет могла пересортировать сумку — возвращаем как было.
                Stall.Restore(inventory, before);
                // Coins that do not fit stop the loop, so later items in the chest are not tried
                // in this pass.
                outcome.Refuse(Refusal.Full, item);
                break;
            }
            // Counters grow only after the coins are in the chest, so a Full refusal has nothing
            // to undo here.
            entry.Coins += take * price;
            outcome.Items += take;
            outcome.Coins += take * price;
            }
            catch (Exception e)
            {
                Stall.Restore(inventory, before);
                // Rolls back this item's counters; totals from earlier items stay and are still
                // saved and reported.
                entry.Coins = coins0; outcome.Items = items0; outcome.Coins = outCoins0;
                Plugin.Log.LogError($"Скупщик: ошибка на предмете {prefab}: {e}");
                break; // цикл по содержимому сундука дальше не идёт
            }
        }
        return outcome;
    }

    static Outcome Salvage(Inventory inventory, LedgerEntry entry)
    {
        var outcome = new Outcome();

        // Глобальные ключи мира: по ним металлам открываются порталы.
        var globalKeys = new HashSet<string>(ZoneSystem.instance.GetGlobalKeys());

        foreach (var item in inventory.GetAllItems().ToList())
        {
            var name = item.m_dropPrefab != null ? item.m_dropPrefab.name : "";
            // Снимок до разбора: откат возвращает сумку такой, какой она была.
            var before = Stall.Snapshot(inventory);
            var salvaged0 = entry.Salvaged;
            var items0 = outcome.Items;
            // Copy of the metal totals so an error can restore them exactly.
            var metal0 = new Dictionary<string, int>(outcome.Metal);
            try
            {
            // Руда проезжает мимо: она уже руда, а не вещь.
            if (item.m_dropPrefab != null && _metals.Contains(item.m_dropPrefab.name)) continue;
            var stackable = item.m_shared.m_maxStackSize > 1;
            var container = item.m_customData != null && item.m_customData.Count > 0;

            // Куски считает сам рецепт предмета с его качеством.
            var cost = new Dictionary<string, int>();
            // Stackable items and containers use no recipe, and a missing recipe gives no
            // resources, so in these cases cost stays empty.
            foreach (var r in (stackable || container
                ? null
                : ObjectDB.instance.GetRecipe(item))?.m_resources ?? new Piece.Requirement[0])
            {
                var prefab = r?.m_resItem != null ? r.m_resItem.name : "";
                // Adds the metal spent for each metal prefab at the item's quality; two
                // requirement lines for the same metal are summed.
                if (_metals.Contains(prefab))
                    cost[prefab] = (cost.TryGetValue(prefab, out var c) ? c : 0)
                        + SalvageRules.Spent(r.GetAmount, item.m_quality);
            }
            // Yield applies the salvage fraction to each spent amount; zero yields stay in the map
            // but are skipped when ores are placed.
            var yields = cost.ToDictionary(p => p.Key,
                p => SalvageRules.Yield(p.Value, Plugin.SalvageFraction.Value));

            var open = PortalOpen(globalKeys);

            // SalvageRules.Check decides from stacking, container, yields and portal access
            // whether the item may be salvaged.
            var refused = SalvageRules.Check(stackable, container, yields, open);
            switch (refused)
            {
                case Refusal.PortalClosed:
                    // The refusal detail names the first metal whose portal is closed, as the
                    // player sees it.
                    outcome.Refuse(refused, item,
                        ItemNames.Of(SalvageRules.FirstClosed(yields, open)));
                    break;
                case Refusal.None:
                    // Лимит и сумка проверяются только там, где вещь разбирается взаправду:
                    // иначе каждый отказ по металлу съедал бы дневной лимит даром.
                    if (entry.Salvaged >= Plugin.SalvageLimit.Value)
                    {
                        outcome.Refuse(Refusal.Limit, item);
                        break;
                    }
                    inventory.RemoveItem(item);
                    // Руды кладутся до счета: вещь не засчитывается, пока они не все лежат.
                    if (!yields.Where(y => y.Value > 0)
                            .All(y => Stall.AddAll(inventory, ObjectDB.instance.GetItemPrefab(y.Key), y.Value)))
                    {
                        // Не влезла руда — вещь остается, откат того, что влезло раньше:
                        // в положенном месте, а не в хвосте: укладка пересортировала сумку.
                        Stall.Restore(inventory, before);
                        outcome.Refuse(Refusal.Full, item);
                        // Returning stops the pass, but items salvaged earlier in it stay counted
                        // and are saved by Process.
                        return outcome;
                    }
                    // One count for each item removed, however many ores it gave.
                    entry.Salvaged++;
                    outcome.Items++;
                    foreach (var m in yields.Where(y => y.Value > 0))
                        outcome.Metal[m.Key] = (outcome.Metal.TryGetValue(m.Key, out var v) ? v : 0) + m.Value;
                    break;
                default:
                    outcome.Refuse(refused, item);
                    break;
            }
            }
            catch (Exception e)
            {
                Stall.Restore(inventory, before);
                entry.Salvaged = salvaged0; outcome.Items = items0;
                // Rebuilds the metal totals from the copy, dropping anything this item added.
                outcome.Metal.Clear();
                foreach (var kv in metal0) outcome.Metal[kv.Key] = kv.Value;
                Plugin.Log.LogError($"Скупщик: ошибка на предмете {name}: {e}");
                break;
            }
        }
        return outcome;
    }

    /// Вещь, в рецепте которой есть металл.
    static bool HasMetal(ItemDrop.ItemData item) =>
        (ObjectDB.instance.GetRecipe(item)?.m_resources ?? new Piece.Requirement[0])
        .Any(r => r?.m_resItem != null && _metals.Contains(r.m_resItem.name));

    /// Проходит ли металл через портал: сам по себе или по глобальному ключу.
    static Func<string, bool> PortalOpen(HashSet<string> keys) => metal
        => ObjectDB.instance.GetItemPrefab(metal)?.GetComponent<ItemDrop>()?.m_itemData
               .m_shared.m_teleportable == true
            || Metals.PortalKey(metal) is { } k && keys.Contains(k);

    /// Название предмета как его видит игрок.
    static string Name(ItemDrop.ItemData item)
    {
        // Without a drop prefab the raw shared name token is shown.
        if (item.m_dropPrefab == null) return item.m_shared.m_name;
        return ItemNames.Of(item.m_dropPrefab.name);
    }

    /// Команда из файла в папке настроек: файл читается и удаляется, ответ уходит в журнал.
    public static void CheckCommand()
    {
        // The command file sits in the config folder and is named after the plugin Guid.
        var path = Path.Combine(Paths.ConfigPath, Plugin.Guid + ".command");
        if (!File.Exists(path)) return;
        string line;
        try
        {
            line = File.ReadAllText(path).Trim();
            // Deleted right after reading so each command runs once; a failed read leaves the file
            // to be tried on the next check.
            File.Delete(path);
        }
        catch (Exception e)
        {
            Plugin.Log.LogWarning("Скупщик: файл команды не прочитан: " + e.Message);
            return;
        }
        Plugin.Log.LogInfo($"Скупщик: команда «{line}».");
        // Replies spanning several lines are joined with "; " to fit one log line.
        Plugin.Log.LogInfo("Скупщик: " + Handle(line, "файл команд", "").Replace("\n", "; "));
    }

    /// <summary>
    /// Passed to the unknown-verb reply as the list of valid commands.
    /// </summary>
    internal static readonly string[] Verbs = { "status", "help", "reset", "ui" };

    const string HelpText =
        "status — начало текущего периода, игроки со счётчиками, выдано монет и разобрано вещей\n" +
        "reset <игрок|@ID> — сбросить счётчики игрока за текущий период\n" +
        "ui — данные для окна Elralix Admin (машинный ответ): игроки со счётчиками периода";

    public static string Handle(string line, string admin, string adminId)
    {
        var cmd = AdminCommand.Parse(line);
        switch (cmd.Verb)
        {
            case "help": return HelpText;
            case "status": return Status();
            case "ui": // данные для окна Elralix Admin
                // _path is set only in Load, so null means the world has not finished loading.
                if (_path != null) return BuyerUi.Text(_ledger);
                // пока не запущен — машинная заметка вместо данных
                return AdminUi.Note(Plugin.Enabled.Value ? "Скупщик ещё не запущен: мир загружается"
                    : "модуль выключен в настройках (Enabled = false)");
            case "reset":
                if (!Plugin.Enabled.Value) return "модуль выключен в настройках (Enabled = false)";
                return _path == null ? "Скупщик ещё не запущен: мир загружается" : Reset(cmd.Argument);
        }
        return AdminProtocol.Unknown(cmd.Verb, Verbs);
    }

    static string Status()
    {
        var off = Plugin.Enabled.Value ? "" : "выключен в настройках; ";
        // A negative Day also counts as not started.
        if (_path == null || _ledger.Day < 0)
            return Plugin.Enabled.Value ? "Скупщик ещё не запущен: мир загружается"
                : "модуль выключен в настройках (Enabled = false)";
        var offset = Plugin.ResetOffsetHours.Value;
        // PeriodStart plus the offset in seconds is added to the Unix epoch; an offset of 3 hours
        // adds 10800 seconds.
        var start = Epoch.AddSeconds(
            DailyLedger.PeriodStart(_ledger.Day, offset, Plugin.ResetHours.Value * 60d) + offset * 3600d);
        var head = off + "период с " +
            start.ToString("dd.MM HH:mm", CultureInfo.InvariantCulture) +
            " (время сервера), длина " + BuyerTexts.Period(Plugin.ResetHours.Value) + "; " +
            $"игроков {_ledger.Players.Count}, выдано монет {_ledger.Players.Values.Sum(p => p.Coins)}, " +
            $"разобрано вещей {_ledger.Players.Values.Sum(p => p.Salvaged)}";
        return _ledger.Players.Count == 0 ? head
            : head + "\n" + string.Join("; ", _ledger.Players.Select(p =>
                $"{p.Value.Name} ({p.Key}) монет {p.Value.Coins}, вещей {p.Value.Salvaged}"));
    }

    static string Reset(string who)
    {
        if (who == "") return "укажите игрока: reset <имя|@ID>";
        // The @ID form is turned into a bare id before matching.
        if (AdminCommand.TryId(who, out var pid)) who = pid;
        // Matches the key exactly or the stored name ignoring case; if two players share a name,
        // the first match is reset.
        var key = _ledger.Players.Keys.FirstOrDefault(
            k => k == who || string.Equals(_ledger.Players[k].Name, who, StringComparison.OrdinalIgnoreCase));
        if (key == null) return $"игрока «{who}» в счётчиках нет";
        var name = _ledger.Players[key].Name;
        _ledger.Players.Remove(key);
        var saved = Save();
        // Clearing Handled makes every chest count as unseen, so items refused under the old
        // counters are tried again on the next tick.
        Handled.Clear(); // сундуки разбираются заново
        return $"счётчики {name} ({key}) сброшены" + (saved ? "" : "; файл счётчиков не записан — см. журнал");
    }
}
