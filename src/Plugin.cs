/*
 * Binds the configuration, registers the "buyer" admin channel and drives the buyer from Unity's
 * Update loop on the server. The admin channel ticks on every frame. At most every five seconds,
 * once the world and item database are ready, the first successful pass runs Prepare. Prepare
 * validates the price, exclusion and metal sets and hands them to Buyer.Load. After that, each
 * pass calls Buyer.CheckCommand and then Buyer.Tick.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using JunkBuyer.Core;
using Elralix.Admin;
using UnityEngine;

namespace JunkBuyer
{
    // Скупщик хлама за монету в Чертоге славы и разборка вещей на металл.
    // Цена — явные цены из Catalog, иначе ценник самой вещи или цена по умолчанию.
    [BepInPlugin(Guid, Name, Version)]
    public sealed class Plugin : BaseUnityPlugin
    {
        public const string Guid = "elralix.JunkBuyer";
        public const string Name = "Junk Buyer";
        public const string Version = "0.2.2";

        internal static ManualLogSource Log;
        internal static ConfigEntry<bool> Enabled;
        internal static ConfigEntry<string> Catalog, Excluded;
        internal static ConfigEntry<int> DefaultPrice, DefaultItemPrice, CoinLimit;
        internal static ConfigEntry<string> MetalList;
        internal static ConfigEntry<float> SalvageFraction;
        internal static ConfigEntry<int> SalvageLimit;
        internal static ConfigEntry<float> ResetHours, ResetOffsetHours;

        /// <summary>
        /// Time.time before which Update skips its work. It is set 5 s ahead on each pass, or 60 s
        /// ahead after a failed start.
        /// </summary>
        private float _nextTick;
        /// <summary>
        /// Set only after Prepare succeeds, so a failed start is retried on a later pass.
        /// </summary>
        private bool _started;

        private void Awake()
        {
            Log = Logger;
            Enabled = Config.Bind("General", "Enabled", true, "Скупщик в Чертоге славы.");
            Catalog = Config.Bind("Sell", "Catalog", PriceList.Default,
                "Предмет:цена в монетах через запятую — явные цены, они важнее остальных правил.");
            Excluded = Config.Bind("Sell", "Excluded", PriceList.DefaultExcluded,
                "Имена предметов через запятую, которые скупка не берёт (монеты, металлы, трофеи боссов).");
            DefaultPrice = Config.Bind("Sell", "DefaultPrice", 1,
                "Цена за штуку для стекуемых предметов не из прайса; 0 — не брать.");
            DefaultItemPrice = Config.Bind("Sell", "DefaultItemPrice", 5,
                "Цена штучной вещи не из прайса за уровень качества; 0 — не брать.");
            CoinLimit = Config.Bind("Limits", "CoinLimit", 500,
                "Монет со скупки на игрока за период.");
            MetalList = Config.Bind("Salvage", "Metals", Metals.Default,
                "Металлы, которые возвращает разборка (имена предметов).");
            SalvageFraction = Config.Bind("Salvage", "SalvageFraction", 0.5f,
                "Доля металла рецепта (с улучшениями), которая возвращается; округление вниз.");
            SalvageLimit = Config.Bind("Limits", "SalvageLimit", 10,
                "Разобранных вещей на игрока за период.");
            ResetHours = Config.Bind("Limits", "ResetHours", 4f,
                "Длина периода в часах (реальное время); лимиты сбрасываются на границе периода.");
            ResetOffsetHours = Config.Bind("Limits", "ResetOffsetHours", 3f,
                "Границы периодов отсчитываются от полуночи UTC + столько часов (пояс сервера).");
            // Registered in Awake, before any server or readiness check, with handlers supplied by
            // Buyer.
            AdminChannel.Register("buyer", Buyer.Verbs, Buyer.Handle, Log);
            Log.LogInfo($"{Name} {Version} загружен.");
        }

        private void Update()
        {
            // Runs on every frame, ahead of the enabled, server and readiness checks below.
            AdminChannel.Tick();
            // Work happens only on the server, once the network, object, scene and item databases
            // exist and locations are generated. Prepare relies on ObjectDB being present.
            if (!Enabled.Value || ZNet.instance == null || !ZNet.instance.IsServer()
                || ZDOMan.instance == null || ZNetScene.instance == null || ObjectDB.instance == null
                || ZoneSystem.instance == null || !ZoneSystem.instance.LocationsGenerated
                || Time.time < _nextTick)
            {
                return;
            }
            // The interval is set before the work runs, so an exception still delays the next
            // attempt by five seconds.
            _nextTick = Time.time + 5f;
            try
            {
                if (!_started)
                {
                    try
                    {
                        Prepare();
                        _started = true;
                    }
                    catch (Exception e)
                    {
                        Log.LogError("Скупщик: запуск не удался: " + e);
                        // A failed Prepare leaves _started false and pushes the retry a minute out
                        // instead of five seconds.
                        _nextTick = Time.time + 60f;
                        return;
                    }
                }
                // Both calls share the outer catch: an error is logged and the next pass runs five
                // seconds later.
                Buyer.CheckCommand();
                Buyer.Tick();
            }
            catch (Exception e)
            {
                Log.LogError("Скупщик: ошибка: " + e);
            }
        }

        // Читает таблицы конфига, отбрасывает неизвестные игре предметы и загружает скупщика.
        private static void Prepare()
        {
            var warnings = new List<string>();
            var catalog = new Dictionary<string, int>(StringComparer.Ordinal);
            // Parse has already moved malformed and duplicate entries into warnings. Items the
            // game does not know are dropped here, each with its own warning.
            foreach (Price p in PriceList.Parse(Catalog.Value, warnings))
            {
                if (ObjectDB.instance.GetItemPrefab(p.Item) == null)
                {
                    Log.LogWarning($"Скупщик: предмета {p.Item} нет в игре — строка прайса пропущена.");
                    continue;
                }
                catalog[p.Item] = p.Coins;
            }
            // Parse warnings are logged after the unknown-item warnings.
            warnings.ForEach(w => Log.LogWarning($"Скупщик: Catalog — {w}"));
            // Metals and excluded names missing from the game are skipped with a warning, so only
            // names confirmed by ObjectDB reach Buyer.Load.
            var metals = new HashSet<string>(
                Metals.Parse(MetalList.Value).Where(m =>
                {
                    bool ok = ObjectDB.instance.GetItemPrefab(m) != null;
                    if (!ok) Log.LogWarning($"Скупщик: металла {m} нет в игре — пропущен.");
                    return ok;
                }), StringComparer.Ordinal);
            var excluded = new HashSet<string>(
                PriceList.ParseNames(Excluded.Value).Where(n =>
                {
                    bool ok = ObjectDB.instance.GetItemPrefab(n) != null;
                    if (!ok) Log.LogWarning($"Скупщик: Excluded — предмета {n} нет в игре, пропущен.");
                    return ok;
                }), StringComparer.Ordinal);
            // ItemNames.Load runs before Buyer.Load, and the summary line reports counts after
            // filtering.
            ItemNames.Load();
            Buyer.Load(catalog, excluded, metals);
            Log.LogInfo($"Скупщик: в прайсе {catalog.Count} предметов, исключено {excluded.Count}, "
                        + $"металлов {metals.Count}, лимиты {CoinLimit.Value} монет и {SalvageLimit.Value} вещей "
                        + $"за {BuyerTexts.Period(ResetHours.Value)}.");
        }
    }
}
