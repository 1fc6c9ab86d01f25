using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;

namespace JunkBuyer;

/// Название предмета как его видит игрок: токен префаба ($item_...) ищется
/// в русской колонке таблиц локализации игры, иначе переводится через Localization.
static class ItemNames
{
    /// Читает русскую колонку из таблиц локализации игры.
    public static void Load()
    {
        try
        {
            foreach (var asset in Assets()) ReadColumn(asset, "Russian", Russian);
        }
        catch (Exception e)
        {
            Plugin.Log.LogWarning("Скупщик: русская локализация не прочитана: " + e.Message);
        }
        Plugin.Log.LogInfo($"Скупщик: строк русской локализации {Russian.Count}.");
    }

    /// Префаб → имя для игрока: русская строка таблицы, иначе перевод игры,
    /// а без локализации — сам префаб.
    public static string Of(string prefab)
    {
        var token = ObjectDB.instance.GetItemPrefab(prefab)?.GetComponent<ItemDrop>()
            ?.m_itemData.m_shared.m_name ?? prefab;
        // The game's name token begins with "$", while table keys are stored without it, so
        // "$item_x" is looked up as "item_x".
        if (Russian.TryGetValue(token.TrimStart('$'), out var ru) && ru != "") return ru;
        // Without localization loaded, the prefab name is returned rather than the raw token.
        if (Localization.instance == null) return prefab;
        return Localization.instance.Localize(token);
    }

    /// Токен имени предмета по префабу; пустой, если префаба нет.
    public static string Token(string prefab) =>
        ObjectDB.instance.GetItemPrefab(prefab)?.GetComponent<ItemDrop>()
            ?.m_itemData.m_shared.m_name ?? "";

    /// Таблицы локализации из настроек Localization (поле m_localizationSettings).
    static IEnumerable<UnityEngine.TextAsset> Assets()
    {
        // Touching the instance first makes sure the localization settings are set up before the
        // static field is read.
        _ = Localization.instance;
        var settings = AccessTools.Field(typeof(Localization), "m_localizationSettings")?.GetValue(null);
        if (settings == null) yield break;
        var all = Traverse.Create(settings);
        // The settings object is read as a field first, then as a property, so either shape is
        // accepted.
        var list = (all.Field("Localizations").GetValue() ?? all.Property("Localizations").GetValue())
            as IEnumerable;
        if (list == null) yield break;
        foreach (var o in list)
            if (o is UnityEngine.TextAsset a && a != null) yield return a;
    }

    /// Колонка нужного языка; пустое значение заменяется второй колонкой.
    static void ReadColumn(UnityEngine.TextAsset asset, string language,
        Dictionary<string, string> into)
    {
        var rows = SplitCsv(asset.text);
        if (rows.Count == 0) return;
        var col = rows[0].FindIndex(h => StripQuotes(h).Trim() == language);
        if (col < 0) return;
        foreach (var row in rows.Skip(1))
        {
            // Rows with an empty key or a key starting with "//" are skipped as comment or blank
            // lines.
            if (row.Count == 0 || row[0].Length == 0 || row[0].StartsWith("//")) continue;
            var v = row.Count > col ? row[col].Trim() : "";
            // A language cell missing or blank falls back to the second column, so every key still
            // gets some text.
            if (v.Length == 0 && row.Count > 1) v = row[1].Trim(); // пустой язык: английский
            into[row[0]] = v;
        }
    }

    static string StripQuotes(string s) => s.Length >= 2 && s[0] == '"' && s[s.Length - 1] == '"'
        ? s.Substring(1, s.Length - 2) : s;

    /// RFC4180-разбор с переносами строк внутри кавычек:
    /// встроенные кавычки удваиваются, запятые и переносы внутри — поля.
    static List<List<string>> SplitCsv(string text)
    {
        var rows = new List<List<string>>();
        var row = new List<string>();
        var field = new System.Text.StringBuilder();
        var quoted = false;
        for (var i = 0; i < text.Length; i++)
        {
            var c = text[i];
            if (c == '"')
            {
                // Inside quotes a doubled quote is one literal quote and the index skips its pair;
                // any other quote toggles the quoted state.
                if (quoted && i + 1 < text.Length && text[i + 1] == '"') { field.Append('"'); i++; }
                else quoted = !quoted;
            }
            else if (c == ',' && !quoted)
            {
                row.Add(field.ToString()); field.Length = 0;
            }
            else if (c == '\n' && !quoted)
            {
                // A carriage return is trimmed only at the row end, so CRLF files split the same
                // as LF files.
                row.Add(field.ToString().TrimEnd('\r')); field.Length = 0;
                rows.Add(row); row = new List<string>();
            }
            else field.Append(c);
        }
        // A last line without a trailing newline is still added; an empty trailing line adds no
        // row.
        if (field.Length > 0 || row.Count > 0) { row.Add(field.ToString()); rows.Add(row); }
        return rows;
    }

    static readonly Dictionary<string, string> Russian = new();
}
