// Stand-in for the game's localization: its CSV tables (Key, English, Russian, …) as TextAssets, and the English translation of $tokens.
using System.Collections.Generic;
using System.Text.RegularExpressions;
using UnityEngine;

public sealed class LocalizationSettings
{
    public List<TextAsset> Localizations = new List<TextAsset>();
}

public sealed class Localization
{
    /// <summary>The game's tables; the host puts them here before the first use of instance.</summary>
    public static LocalizationSettings m_localizationSettings = new LocalizationSettings();

    private static Localization s_instance;
    private readonly Dictionary<string, string> _words = new Dictionary<string, string>();

    public static Localization instance => s_instance ??= new Localization();

    /// <summary>Reads the English column of every table (plain comma-separated lines).</summary>
    private Localization()
    {
        foreach (TextAsset table in m_localizationSettings.Localizations)
        {
            string[] lines = table.text.Replace("\r", "").Split('\n');
            int column = System.Array.IndexOf(lines[0].Split(','), "English");
            if (column < 0) continue;
            for (int i = 1; i < lines.Length; i++)
            {
                string[] cells = lines[i].Split(',');
                if (cells.Length > column && cells[0] != "") _words[cells[0]] = cells[column];
            }
        }
    }

    /// <summary>Replaces each $token with its English text; an unknown token stays as it is.</summary>
    public string Localize(string text) =>
        Regex.Replace(text, @"\$(\w+)", m => _words.TryGetValue(m.Groups[1].Value, out string w) ? w : m.Value);
}
