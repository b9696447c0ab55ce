// Stand-in for the game's UI singletons: Localization, Hud, MessageHud, Terminal/Console/Chat, Menu, InventoryGui and TextInput.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.RegularExpressions;
using UnityEngine;

public class Localization
{
    private static Localization m_instance;
    // The language files: CSV text assets, header "key,English,<other languages>", one row per key.
    private static LocalizationSettings m_localizationSettings = new LocalizationSettings();
    private string m_language = "English";
    private readonly Dictionary<string, string> m_translations = new Dictionary<string, string>();
    private static readonly Regex s_token = new Regex(@"\$[^\s(){}\[\]+\-!?/\\&%,.:=<>""]+");
    public static Localization instance => m_instance ??= new Localization();
    public string GetSelectedLanguage() => m_language;
    // Host side: the language files the game ships (they replace any given before); the selected language reloads.
    public void SetLanguageFiles(params TextAsset[] files)
    {
        m_localizationSettings.Localizations = files.ToList();
        SetLanguage(m_language);
    }
    // The languages named in the files' headers, after the key column.
    public List<string> GetLanguages() => m_localizationSettings.Localizations
        .SelectMany(file => Header(new StringReader(file.text).ReadLine()).Skip(1)).Distinct().ToList();
    private static List<string> Header(string line) => (line ?? "").Split(',').Select(name => name.Trim().Trim('"')).ToList();
    // As the settings menu: loads the words of the language from every file; a language no file holds loads English.
    public void SetLanguage(string language)
    {
        m_language = GetLanguages().Contains(language) ? language : "English";
        m_translations.Clear();
        foreach (var file in m_localizationSettings.Localizations)
        {
            var reader = new StringReader(file.text);
            int column = Header(reader.ReadLine()).IndexOf(m_language);
            if (column < 1) continue;
            // A word missing in the language keeps its English one.
            foreach (var row in DoQuoteLineSplit(reader))
                if (row.Count > 1 && row[0].Length > 0 && !row[0].StartsWith("//"))
                    m_translations[row[0]] = row.Count > column && row[column].Length > 0 ? row[column] : row[1];
        }
    }
    // Replaces every $token; an unknown one becomes "[token]".
    public string Localize(string text) => string.IsNullOrEmpty(text) ? text :
        s_token.Replace(text, m => m_translations.TryGetValue(m.Value.Substring(1), out var value) ? value : "[" + m.Value.Substring(1) + "]");
    // Splits the rest of the reader into CSV rows: a quoted field may hold commas, line breaks and "" for a quote.
    private List<List<string>> DoQuoteLineSplit(StringReader reader)
    {
        var rows = new List<List<string>>();
        var row = new List<string>();
        var field = new StringBuilder();
        bool quoted = false;
        for (int c; (c = reader.Read()) != -1;)
        {
            char ch = (char)c;
            if (quoted) { if (ch != '"') field.Append(ch); else if (reader.Peek() == '"') field.Append((char)reader.Read()); else quoted = false; }
            else if (ch == '"') quoted = true;
            else if (ch == ',' || ch == '\n') { row.Add(field.ToString()); field.Clear(); if (ch == '\n') { rows.Add(row); row = new List<string>(); } }
            else if (ch != '\r') field.Append(ch);
        }
        if (field.Length > 0 || row.Count > 0) { row.Add(field.ToString()); rows.Add(row); }
        return rows;
    }
    private class LocalizationSettings { public List<TextAsset> Localizations = new List<TextAsset>(); }
}

public class Hud : MonoBehaviour
{
    public static Hud instance;
    public GameObject m_rootObject;
    private void Awake() => instance = this;
    private void OnDestroy() { if (instance == this) instance = null; }
    public bool IsVisible() => m_rootObject != null && m_rootObject.activeInHierarchy;
}

public class MessageHud : MonoBehaviour
{
    public enum MessageType { TopLeft }
    public static MessageHud instance;
    private void Awake() => instance = this;
    private void OnDestroy() { if (instance == this) instance = null; }
    // Shown messages go to standard output (the stand-in's screen).
    public void ShowMessage(MessageType type, string text) => System.Console.WriteLine("[" + type + "] " + Localization.instance.Localize(text));
}

public class Terminal : MonoBehaviour
{
    private static readonly Dictionary<string, ConsoleEvent> commands = new Dictionary<string, ConsoleEvent>();
    // Printed lines go to standard output.
    public void Print(string text) => System.Console.WriteLine(text);
    // Runs a command line: the first word names a registered command.
    public bool TryRunCommand(string text)
    {
        var args = new ConsoleEventArgs { Args = (text ?? "").Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries) };
        if (args.Args.Length == 0) return false;
        if (!commands.TryGetValue(args.Args[0].ToLowerInvariant(), out var command))
        {
            Print("Unknown command " + args.Args[0]);
            return false;
        }
        command(args);
        return true;
    }

    public delegate void ConsoleEvent(ConsoleEventArgs args);

    public class ConsoleCommand
    {
        public ConsoleCommand(string command, string description, ConsoleEvent action) => commands[command.ToLowerInvariant()] = action;
    }
}

public class ConsoleEventArgs
{
    public string[] Args;
}

public class Console : Terminal
{
    public static Console instance;
    public bool m_visible;
    private void Awake() => instance = this;
    private void OnDestroy() { if (instance == this) instance = null; }
    public static bool IsVisible() => instance != null && instance.m_visible;
}

public class Chat : Terminal
{
    public static Chat instance;
    public bool m_focused;
    public bool HasFocus() => m_focused;
}

public class Menu : MonoBehaviour
{
    public static Menu instance;
    public bool m_visible;
    private void Awake() => instance = this;
    private void OnDestroy() { if (instance == this) instance = null; }
    public static bool IsVisible() => instance != null && instance.m_visible;
}

public class InventoryGui : MonoBehaviour
{
    public static InventoryGui instance;
    public bool m_visible;
    public Container m_currentContainer;
    private void Awake() => instance = this;
    private void OnDestroy() { if (instance == this) instance = null; }
    public static bool IsVisible() => instance != null && instance.m_visible;
    public void Show(Container container)
    {
        if (m_currentContainer != null && m_currentContainer != container) m_currentContainer.SetInUse(false);
        m_currentContainer = container; m_visible = true;
    }
    // Closing releases the open container.
    public void Hide()
    {
        if (m_currentContainer != null) m_currentContainer.SetInUse(false);
        m_currentContainer = null; m_visible = false;
    }
    private void Update() { if (m_visible && Input.GetKeyDown(KeyCode.Escape)) Hide(); }
}

public class TextInput : MonoBehaviour
{
    public static TextInput instance;
    public bool m_visible;
    private void Awake() => instance = this;
    private void OnDestroy() { if (instance == this) instance = null; }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static bool IsVisible() => instance != null && instance.m_visible;
}
