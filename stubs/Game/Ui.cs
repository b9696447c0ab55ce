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
    private static LocalizationSettings m_localizationSettings = new LocalizationSettings();
    private string m_language = "English";
    private readonly Dictionary<string, string> m_translations = new Dictionary<string, string>();
    private static readonly Regex s_token = new Regex(@"\$[^\s(){}\[\]+\-!?/\\&%,.:=<>""]+");
    public static Localization instance => m_instance ??= new Localization();
    public string GetSelectedLanguage() => m_language;
    public void AddWord(string key, string value) => m_translations[key.TrimStart('$')] = value;
    public static void AddLanguageFile(TextAsset file) => m_localizationSettings.Localizations.Add(file);
    // Selects a language: clears the words and loads that column of every language file
    // (CSV: header "key,English,<other languages>", one row per key).
    public void SetLanguage(string language)
    {
        m_language = language;
        m_translations.Clear();
        foreach (var file in m_localizationSettings.Localizations)
            using (var reader = new StringReader(file.text))
            {
                var header = reader.ReadLine();
                int column = header == null ? -1 : Array.FindIndex(header.Split(','), h => h.Trim().Trim('"') == language);
                if (column < 0) continue;
                foreach (var row in DoQuoteLineSplit(reader))
                    if (row.Count > column && row[0] != "" && !row[0].StartsWith("//")) m_translations[row[0]] = row[column];
            }
    }
    // Replaces every $token; an unknown one becomes "[token]".
    public string Localize(string text) => string.IsNullOrEmpty(text) ? text : s_token.Replace(text, m => Translate(m.Value.Substring(1)));
    public string Translate(string word) => m_translations.TryGetValue(word, out var value) ? value : "[" + word + "]";
    // Splits the rest of the reader into CSV rows; quoted fields may hold commas, "" and line breaks.
    private List<List<string>> DoQuoteLineSplit(StringReader reader)
    {
        var rows = new List<List<string>>(); var row = new List<string>(); var field = new StringBuilder();
        bool quoted = false; int c;
        while ((c = reader.Read()) != -1)
        {
            char ch = (char)c;
            if (quoted)
            {
                if (ch != '"') field.Append(ch);
                else if (reader.Peek() == '"') { field.Append('"'); reader.Read(); }
                else quoted = false;
            }
            else if (ch == '"') quoted = true;
            else if (ch == ',') { row.Add(field.ToString()); field.Clear(); }
            else if (ch == '\n' || ch == '\r')
            {
                if (ch == '\r' && reader.Peek() == '\n') reader.Read();
                row.Add(field.ToString()); field.Clear(); rows.Add(row); row = new List<string>();
            }
            else field.Append(ch);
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
    public bool m_userHidden;
    private void Awake() => instance = this;
    private void OnDestroy() { if (instance == this) instance = null; }
    public bool IsVisible() => !m_userHidden && m_rootObject != null && m_rootObject.activeInHierarchy;
}

public class MessageHud : MonoBehaviour
{
    public enum MessageType { TopLeft = 1, Center = 2 }
    public static MessageHud instance;
    public List<string> m_messages = new List<string>();
    private void Awake() => instance = this;
    private void OnDestroy() { if (instance == this) instance = null; }
    // Shown messages go to the list and to standard output (the stand-in's screen).
    public void ShowMessage(MessageType type, string text, int amount = 0, Sprite icon = null)
    {
        var line = "[" + type + "] " + Localization.instance.Localize(text) + (amount > 1 ? " x" + amount : "");
        m_messages.Add(line);
        System.Console.WriteLine(line);
    }
}

public class Terminal : MonoBehaviour
{
    public static Dictionary<string, ConsoleCommand> commands = new Dictionary<string, ConsoleCommand>();
    public List<string> m_chatBuffer = new List<string>();
    // Printed lines go to the buffer and to standard output.
    public void Print(string text)
    {
        m_chatBuffer.Add(text);
        System.Console.WriteLine(text);
    }
    // Runs a command line: the first word names a registered command.
    public bool TryRunCommand(string text, bool silentFail = false, bool skipAllowedCheck = false)
    {
        var args = new ConsoleEventArgs(text ?? "", this);
        if (args.Length == 0) return false;
        if (!commands.TryGetValue(args[0].ToLowerInvariant(), out var command))
        {
            if (!silentFail) Print("Unknown command " + args[0]);
            return false;
        }
        command.RunAction(args);
        return true;
    }

    public delegate void ConsoleEvent(ConsoleEventArgs args);

    public class ConsoleCommand
    {
        public string Command;
        public string Description;
        public bool IsCheat, IsNetwork, OnlyServer, IsSecret;
        private readonly ConsoleEvent action;
        public ConsoleCommand(string command, string description, ConsoleEvent action, bool isCheat = false, bool isNetwork = false,
            bool onlyServer = false, bool isSecret = false, bool allowInDevBuild = false, Func<List<string>> optionsFetcher = null,
            bool alwaysRefreshTabOptions = false, bool remoteCommand = false, bool onlyAdmin = false)
        {
            Command = command.ToLowerInvariant(); Description = description; this.action = action;
            IsCheat = isCheat; IsNetwork = isNetwork; OnlyServer = onlyServer; IsSecret = isSecret;
            commands[Command] = this;
        }
        public void RunAction(ConsoleEventArgs args) => action?.Invoke(args);
    }
}

public class ConsoleEventArgs
{
    public string[] Args;
    public string FullLine;
    public Terminal Context;
    public ConsoleEventArgs(string line, Terminal context)
    {
        FullLine = line; Context = context;
        Args = line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
    }
    public int Length => Args.Length;
    public string this[int i] => Args[i];
}

public class Console : Terminal
{
    public static Console instance;
    public bool m_visible;
    private void Awake() => instance = this;
    private void OnDestroy() { if (instance == this) instance = null; }
    public static bool IsVisible() => instance != null && instance.m_visible;
    public void SetVisible(bool visible) => m_visible = visible;
}

public class Chat : Terminal
{
    public static Chat instance;
    public bool m_focused;
    private void Awake() => instance = this;
    private void OnDestroy() { if (instance == this) instance = null; }
    public bool HasFocus() => m_focused;
}

public class Menu : MonoBehaviour
{
    public static Menu instance;
    public bool m_visible;
    private void Awake() => instance = this;
    private void OnDestroy() { if (instance == this) instance = null; }
    public static bool IsVisible() => instance != null && instance.m_visible;
    public void Show() => m_visible = true;
    public void Hide() => m_visible = false;
}

public class InventoryGui : MonoBehaviour
{
    public static InventoryGui instance;
    public bool m_visible;
    public Container m_currentContainer;
    private void Awake() => instance = this;
    private void OnDestroy() { if (instance == this) instance = null; }
    public static bool IsVisible() => instance != null && instance.m_visible;
    public void Show(Container container = null)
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
    public string m_topic = "";
    private void Awake() => instance = this;
    private void OnDestroy() { if (instance == this) instance = null; }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static bool IsVisible() => instance != null && instance.m_visible;
    public void RequestText(string topic) { m_topic = topic; m_visible = true; }
    public void Hide() => m_visible = false;
}
