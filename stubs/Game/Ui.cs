// Stand-in for the game's UI singletons: Localization, Hud, MessageHud, Terminal/Console/Chat, Menu, InventoryGui and TextInput.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using UnityEngine;

public class Localization
{
    private static Localization m_instance;
    // The language files (CSV: header "key,English,<other languages>", one row per key); none in the stand-in.
    private static LocalizationSettings m_localizationSettings = new LocalizationSettings();
    private readonly string m_language = "English";
    private readonly Dictionary<string, string> m_translations = new Dictionary<string, string>();
    private static readonly Regex s_token = new Regex(@"\$[^\s(){}\[\]+\-!?/\\&%,.:=<>""]+");
    public static Localization instance => m_instance ??= new Localization();
    public string GetSelectedLanguage() => m_language;
    public void AddWord(string key, string value) => m_translations[key.TrimStart('$')] = value;
    // Replaces every $token; an unknown one becomes "[token]".
    public string Localize(string text) => string.IsNullOrEmpty(text) ? text :
        s_token.Replace(text, m => m_translations.TryGetValue(m.Value.Substring(1), out var value) ? value : "[" + m.Value.Substring(1) + "]");
    // Splits the rest of the reader into CSV rows (plain fields: the stand-in ships no language files).
    private List<List<string>> DoQuoteLineSplit(StringReader reader)
    {
        var rows = new List<List<string>>();
        for (string line; (line = reader.ReadLine()) != null;) rows.Add(line.Split(',').ToList());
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
