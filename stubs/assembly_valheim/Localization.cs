// Stand-in for the game (Valheim): holds only what this project uses.
// The game's texts by key. LoadCSV reads a table whose first row names the languages and whose first column
// holds the keys (without '$'); Localize replaces each "$key" word with its text, or with "[key]" when the
// key is unknown. Changing the language clears the texts and raises OnLanguageChange.
using System;
using System.Collections.Generic;
using System.Text;
using UnityEngine;

public class Localization
{
    private static Localization m_instance;

    public static Localization instance
    {
        get
        {
            if (m_instance == null) Initialize();
            return m_instance;
        }
    }

    public static event Action OnLanguageChange;

    private string m_language = "English";
    private readonly Dictionary<string, string> m_translations = new Dictionary<string, string>();

    public static void Initialize()
    {
        if (m_instance == null) m_instance = new Localization();
    }

    public string GetSelectedLanguage() => m_language;

    public void SetLanguage(string language)
    {
        m_language = string.IsNullOrEmpty(language) ? "English" : language;
        m_translations.Clear();
        OnLanguageChange?.Invoke();
    }

    public void AddWord(string key, string text) => m_translations[key] = text;

    public string Translate(string word) =>
        m_translations.TryGetValue(word, out string translated) ? translated : "[" + word + "]";

    public string Localize(string text)
    {
        if (string.IsNullOrEmpty(text)) return text ?? "";
        var result = new StringBuilder();
        int index = 0;
        while (index < text.Length)
        {
            int start = text.IndexOf('$', index);
            if (start < 0) break;
            int end = start + 1;
            while (end < text.Length && (char.IsLetterOrDigit(text[end]) || text[end] == '_')) end++;
            result.Append(text, index, start - index);
            if (end == start + 1) result.Append('$');
            else result.Append(Translate(text.Substring(start + 1, end - start - 1)));
            index = end;
        }

        result.Append(text, index, text.Length - index);
        return result.ToString();
    }

    /// <summary>Reads the texts of one language from a CSV table; false when the table has no such column.</summary>
    private bool LoadCSV(TextAsset file, string language)
    {
        List<List<string>> rows = ParseCsv(file != null ? file.text : "");
        if (rows.Count == 0) return false;
        int column = rows[0].IndexOf(language);
        if (column < 0)
        {
            Debug.LogWarning("Failed to find language: " + language);
            return false;
        }

        for (int i = 1; i < rows.Count; i++)
        {
            List<string> row = rows[i];
            if (row.Count == 0) continue;
            string key = row[0];
            if (key.Length == 0 || key.StartsWith("#") || row.Count <= column) continue;
            string text = row[column];
            if (string.IsNullOrEmpty(text) && row.Count > 1) text = row[1];
            AddWord(key, text);
        }

        return true;
    }

    /// <summary>Splits CSV text into rows of cells; quoted cells may hold commas, doubled quotes and line breaks.</summary>
    private static List<List<string>> ParseCsv(string text)
    {
        var rows = new List<List<string>>();
        var row = new List<string>();
        var cell = new StringBuilder();
        bool quoted = false;
        bool rowHasContent = false;
        for (int i = 0; i < text.Length; i++)
        {
            char c = text[i];
            if (quoted)
            {
                if (c == '"')
                {
                    if (i + 1 < text.Length && text[i + 1] == '"')
                    {
                        cell.Append('"');
                        i++;
                    }
                    else quoted = false;
                }
                else cell.Append(c);

                continue;
            }

            switch (c)
            {
                case '"' when cell.Length == 0:
                    quoted = true;
                    rowHasContent = true;
                    break;
                case ',':
                    row.Add(cell.ToString());
                    cell.Clear();
                    rowHasContent = true;
                    break;
                case '\r':
                    break;
                case '\n':
                    if (rowHasContent || cell.Length > 0)
                    {
                        row.Add(cell.ToString());
                        rows.Add(row);
                    }

                    row = new List<string>();
                    cell.Clear();
                    rowHasContent = false;
                    break;
                default:
                    cell.Append(c);
                    rowHasContent = true;
                    break;
            }
        }

        if (rowHasContent || cell.Length > 0)
        {
            row.Add(cell.ToString());
            rows.Add(row);
        }

        return rows;
    }
}
