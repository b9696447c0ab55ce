using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using MapTracker;
using Xunit;

// The start program in a fresh folder: each line is a command as typed on its standard input.
// Tests that use it share the engine's static state, so they run one at a time in the "host" collection.
[CollectionDefinition("host", DisableParallelization = true)]
public sealed class HostCollection { }

public sealed class ExampleSession : IDisposable
{
    public readonly string Folder;
    readonly StringWriter output = new StringWriter();
    readonly TextWriter previous = System.Console.Out;
    bool running;

    public ExampleSession(string folder = null, params string[] network)
    {
        Folder = folder ?? Path.Combine(Path.GetTempPath(), "maptracker-" + Guid.NewGuid().ToString("N"));
        System.Console.SetOut(output);
        running = Program.Start(Folder, new List<string>(network));
        Assert.True(running);
    }

    /// <summary>Runs the lines and returns what they printed.</summary>
    public string Run(params string[] lines)
    {
        int start = output.GetStringBuilder().Length;
        foreach (string line in lines) { output.WriteLine("> " + line); running = Program.Run(line); }
        return output.ToString().Substring(start);
    }

    /// <summary>Runs frames until done holds: the mod's scans have a real-time budget a frame, so a loaded machine needs more.</summary>
    public ExampleSession Until(Func<bool> done)
    {
        for (int i = 0; i < 200 && !done(); i++) Run("frames 5");
        return this;
    }

    public static Minimap.PinData Pin(string name) => Minimap.instance.AllPins.FirstOrDefault(p => p.m_name == name);
    public static bool Shown(Minimap.PinData pin) => pin?.m_uiElement != null && pin.m_uiElement.gameObject.activeInHierarchy;

    public string ConfigFile(string name) => Path.Combine(Folder, "BepInEx", "config", name);

    /// <summary>Sets the catalog's Ready, which only its scan sets: the small world's scan may end within the start's frames once the process is warm.</summary>
    public static void SetCatalogReady(bool ready) =>
        typeof(Catalog).GetProperty(nameof(Catalog.Ready), BindingFlags.Instance | BindingFlags.NonPublic).SetValue(Plugin.Instance.Catalog, ready);

    public void Dispose()
    {
        if (running) Program.Run("quit");
        running = false;
        System.Console.SetOut(previous);
    }
}
