/*
 * Runs end-to-end sharing scenarios between two players. This process hosts a session on a free
 * local port, and a JoinedCopy child process joins it; both are driven by text commands for
 * frames, movement, spawning, config, input and UI queries. TwoPlayers sets up both sides, and
 * Exchange lets them advance in alternating turns until a condition holds. Listen wraps the
 * routed-RPC handlers so a test can see which messages arrived. The tests cover announcements,
 * merged and restored discoveries, completion and visits, shared creatures, shared destinations,
 * following another player and preset offers. When TwoPlayers returns, the joiner is disposed
 * first and then the host.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using MapTracker;
using UnityEngine;
using Xunit;

// Two players: this process hosts through ExampleSession, a second copy of the start program joins as a child process.
[Collection("host")]
public class SharingTests
{
    /// <summary>
    /// Commands that turn on discovery or creature sharing, passed to either player's Run.
    /// </summary>
    const string Discoveries = "config Sharing \"Share discoveries\" true", Creatures = "config Sharing \"Share creature positions\" true";

    [Fact]
    public void PeersAnnounceOnlyOnceBothShare() => TwoPlayers(false, (s, c) =>
    {
        // Registers handlers under the mod's four message names on this process's ZRoutedRpc, so
        // each call to them is logged with its sender.
        var log = new List<(long Sender, string Method)>();
        foreach (string kind in new[] { "Hello", "Ack", "Data", "Processed" })
            ZRoutedRpc.instance.Register<string>("MapTracker.Discoveries." + kind + ".v3", (sender, _) => log.Add((sender, kind)));
        // Six rounds with neither side sharing must produce no messages at all.
        Exchange(s, c, () => false, 6);
        Assert.Empty(log);
        // The joiner alone announces itself, and nobody answers.
        c.Run(Creatures);
        Assert.True(Exchange(s, c, () => log.Count > 0));
        Exchange(s, c, () => false, 4);
        // Distinct folds repeated Hellos into one, leaving the joiner's Hello as the only kind of
        // message seen.
        Assert.Equal(new[] { (c.Id, "Hello") }, log.Distinct());
        // Once both share, the host's Hello is answered with an Ack.
        s.Run(Discoveries);
        // Listen runs after the host starts sharing and wraps whatever handlers are registered at
        // that point.
        var traffic = Listen();
        Assert.True(Exchange(s, c, () => traffic.Any(m => m.Sender == c.Id && m.Method.Contains(".Ack."))));
    });

    [Fact]
    public void SharedDiscoveriesMergeInOrderAndSurviveRestart()
    {
        string folder = null;
        TwoPlayers(false, (s, c) =>
        {
            // The host's folder is kept so that a new session can reopen the same save after both
            // players are gone.
            folder = s.Folder;
            s.Run(Discoveries);
            var traffic = Listen();
            // The joiner spawns a copper rock and a Crypt2 location near (300, 300) and stands
            // next to them before turning sharing on.
            c.Run("spawn MineRock_Copper 300 300", "spawn Crypt2 320 280", "move 300 290", Discoveries);
            Assert.True(Exchange(s, c, () => Shared(c.Id).Count() >= 2));
            Assert.Contains(Shared(c.Id), r => r.type == "location:Crypt2" && r.position.x == 320f);
            Assert.Contains(Shared(c.Id), r => r.type == "prefab:MineRock_Copper" && r.position == new Vector3(300f, 0f, 300f));
            // What both know is merged into the host's own records: one Burial Chambers here, one far away.
            Assert.Equal(2, Plugin.Instance.Tracking.Records.Count(r => r.type == "location:Crypt2"));
            Assert.Equal(2, Minimap.instance.AllPins.Count(p => p.m_name == "Burial Chambers"));
            // Dungeons and portals go first.
            string first = traffic.First(m => m.Sender == c.Id && m.Method.Contains(".Data.")).Value;
            var kinds = DataJson.Read<SharingPacket>(first).markers.Select(m => m.type.StartsWith("location:") || m.type == "prefab:portal_wood").ToList();
            Assert.True(kinds[0] && kinds.IndexOf(false) > 0 && kinds.LastIndexOf(true) < kinds.IndexOf(false), first);
        });
        // Reopening the host's folder shows that the shared dungeon was saved. The pin at x 320
        // has to come back within 100 × 10 frames.
        using var again = new ExampleSession(folder);
        bool Restored() => Minimap.instance.AllPins.Any(p => p.m_name == "Burial Chambers" && p.m_pos.x == 320f);
        for (int i = 0; i < 100 && !Restored(); i++) again.Run("frames 10");
        Assert.True(Restored());
        Assert.Contains(Plugin.Instance.Tracking.Records, r => r.shared && r.type == "location:Crypt2" && r.position.x == 320f);
    }

    [Fact]
    public void CompletionAndVisitReachTheOtherPlayer() => TwoPlayers(true, (s, c) =>
    {
        // The joiner clicks the dungeon on its large map, then opens the charred fortress chest.
        var at = Regex.Match(c.Run("map large", "pins"), @"""Burial Chambers"".*ui@\((\d+),(\d+)\)");
        c.Run($"pointer {at.Groups[1]} {at.Groups[2]}", "key Mouse0", "map small", "pick 1:13");
        // The records are fetched once and the wait below reads these same objects, so merges must
        // update them in place.
        MarkerRecord crypt = Record("1:11"), fortress = Record("1:12");
        Assert.True(Exchange(s, c, () => crypt.completed && fortress.visited));
        // The completion's author is the joiner's peer id, and the host's pin is shown checked.
        Assert.Equal(c.Id, crypt.completionAuthor);
        Assert.Contains(Minimap.instance.AllPins, p => p.m_name == "Burial Chambers" && p.m_checked);
    });

    [Fact]
    public void SharedCreaturesShowTheirRelationUntilUpdatesStop() => TwoPlayers(false, (s, c) =>
    {
        // Both players enable animals in the creature filter, and the host stands at (280, 280),
        // near the joiner's spawns.
        s.Run(Creatures, "config Creatures Animals true", "move 280 280");
        c.Run("spawn Greydwarf 305 310", "spawn Deer 295 305", "config Creatures Animals true", "move 300 290", Creatures);
        // Waiting for the deer's tint too keeps the color checks from running before its pin is
        // drawn.
        Assert.True(Exchange(s, c, () => Shared(c.Id).Count() == 2 && Tint("Deer") != null));
        // The Greydwarf's pin is tinted red and the deer's yellow.
        Assert.Equal(Color.red, Tint("Greydwarf"));
        Assert.Equal(Color.yellow, Tint("Deer"));
        // Once the joiner stops sharing, no more updates arrive. After 1000 host frames its shared
        // creatures and their tinted pins are gone.
        c.Run("config Sharing \"Share creature positions\" false");
        s.Run("frames 1000");
        Assert.Empty(Shared(c.Id));
        Assert.Null(Tint("Greydwarf"));
    });

    [Fact]
    public void SharedDestinationReachesBothAndRightClickCancelsIt() => TwoPlayers(true, (s, c) =>
    {
        // Holding LeftAlt while clicking the middle mouse button on the large map sets a
        // destination shared with the other player, marked by the TargetHighlight.Shared pin
        // color.
        s.Run("map large", "pointer 1100 700", "hold LeftAlt", "key Mouse2", "release LeftAlt");
        Assert.Contains(Minimap.instance.AllPins, p => p.m_iconElement?.color == TargetHighlight.Shared);
        const string hud = "ui IngameGui/hudroot/MapTrackerNavigationHud";
        Assert.Contains("Destination \"[Shared] Map destination", s.Run("map small", hud));
        string seen = "";
        // seen keeps the joiner's last HUD dump so the next check can inspect the HUD object's own
        // line.
        Assert.True(Exchange(s, c, () => (seen = c.Run(hud)).Contains("[Shared] Map destination")));
        // Lines starting with > are echoed commands. The first other line naming the HUD must not
        // carry (off), which shows the HUD is active on the joiner.
        Assert.DoesNotContain("(off)", seen.Split('\n').First(l => l.Contains("MapTrackerNavigationHud", StringComparison.Ordinal) && !l.StartsWith(">")));
        // A right click at the same spot cancels the destination, and the shared-colored pin
        // disappears on the host.
        s.Run("map large", "pointer 1100 700", "key Mouse1");
        Assert.DoesNotContain(Minimap.instance.AllPins, p => p.m_iconElement?.color == TargetHighlight.Shared);
    });

    [Fact]
    public void NavigationFollowsTheOtherPlayer() => TwoPlayers(false, (s, c) =>
    {
        c.Run("move 30 30");
        Minimap.PinData Other() => Minimap.instance.AllPins.FirstOrDefault(p => p.m_type == Minimap.PinType.Player && p.m_name == c.Name);
        // The host waits until the joiner's player pin has moved past x 29.
        Assert.True(Exchange(s, c, () => Other()?.m_pos.x > 29f));
        s.Run("map large");
        // The host alt-clicks at the pin's UI position on the large map to follow that player.
        Vector3 at = Other().m_uiElement.position;
        s.Run($"pointer {at.x:F0} {at.y:F0}", "hold LeftAlt", "key Mouse0", "release LeftAlt", "map small");
        const string hud = "ui IngameGui/hudroot/MapTrackerNavigationHud";
        // The ui dump escapes line breaks, so \\n here is a literal backslash and n. The readings
        // 42 m and 72 m match the flat distances from the origin to (30, 30) and to (60, −40):
        // √1800 ≈ 42.4 and √5200 ≈ 72.1.
        Assert.Contains(c.Name + "\\n42 m", s.Run(hud));
        c.Run("move 60 -40");
        Assert.True(Exchange(s, c, () => s.Run(hud).Contains(c.Name + "\\n72 m")));
    });

    [Fact]
    public void AcceptedPresetIsAddedUnderAUniqueNameWithoutApplying() => TwoPlayers(false, (s, c) =>
    {
        // The joiner saves its own "Ore run" first, so the preset it receives needs the unique
        // name "Ore run (2)".
        Open(c);
        c.Run(SavePreset.Append("press \"MapTracker Filters/Title/Close\"").ToArray());
        Open(s);
        // The host clears every type before saving, so the offered preset deselects everything.
        // The final check shows the joiner's own selection survives anyway.
        s.Run(SavePreset.Prepend("press \"MapTracker Filters/Body/Clear all\"").ToArray());
        Offer(s, c, true);
        string prompt = c.Run("ui \"MapTracker Preset Offer\"", "ui \"MapTracker Filters\"");
        Assert.Contains("offers you the preset “Ore run”", prompt);
        // The joiner's filter window stays off while the prompt is shown.
        Assert.Contains("MapTracker Filters (off)", prompt);
        c.Run("press \"MapTracker Preset Offer/Dialog/Accept\"");
        Assert.True(Exchange(s, c, () => Status(s).Contains("Preset added to the player's list.")));
        Assert.Contains("Preset “Ore run (2)” added.", c.Run("ui \"MapTracker Preset Status\""));
        // The added preset is written to the joiner's presets.json.
        string presets = File.ReadAllText(Path.Combine(c.Folder, "BepInEx", "config", "MapTracker", "presets.json"));
        Assert.Contains("\"Ore run (2)\"", presets);
        // Not applied: the joiner's own selection is untouched, though the preset clears every type.
        Assert.Contains("prefab:MineRock_Copper = true", File.ReadAllText(Path.Combine(c.Folder, "BepInEx", "config", "Belbevel.MapTracker.cfg")));
    });

    [Fact]
    public void DeclineAndEscapeRefuseAndTellTheSender() => TwoPlayers(false, (s, c) =>
    {
        Open(s);
        s.Run(SavePreset);
        // The Decline round opens the share dialog. The Escape round reuses the dialog still open
        // from that first round, so Offer is told not to open it.
        foreach (string answer in new[] { "press \"MapTracker Preset Offer/Dialog/Decline\"", "key Escape" })
        {
            Offer(s, c, answer.StartsWith("press"));
            // While the prompt is shown, the host's status says it is waiting.
            Assert.Contains("Waiting for the player to accept", Status(s));
            c.Run(answer);
            Assert.True(Exchange(s, c, () => Status(s).Contains("Preset offer declined.")));
            // After either answer the joiner's offer dialog is closed.
            Assert.Contains("MapTracker Preset Offer (off)", c.Run("ui \"MapTracker Preset Offer\""));
            c.Run("frames 950"); // a player may offer again after 30 s
        }
    });

    [Fact]
    public void BlockedPlayerIsNotAcceptingAndGetsNoPrompt() => TwoPlayers(false, (s, c) =>
    {
        // The joiner blocks offers before the host opens its share dialog.
        c.Run("config Sharing \"Block incoming preset offers\" true");
        Open(s);
        s.Run(SavePreset);
        s.Run("press \"List/Content/Ore run/Share\"");
        // The host's player list marks the joiner as not accepting, and its Share button can't be
        // pressed.
        Assert.True(Exchange(s, c, () => s.Run("ui \"MapTracker Share Preset/Dialog/Players\"").Contains(c.Name + " — not accepting offers")));
        Assert.Contains("is not clickable", s.Run($"press \"MapTracker Share Preset/Dialog/Players/Content/{c.Name}/Share\""));
        // Sending directly through PresetSharing is refused too, and four rounds later the joiner
        // still has no prompt.
        Assert.False(Plugin.Instance.PresetSharing.Send(c.Id, new FilterPreset { name = "Ore run", types = new Dictionary<string, FilterPresetType>() }));
        Exchange(s, c, () => false, 4);
        Assert.Contains("no UI object", c.Run("ui \"MapTracker Preset Offer\""));
    });

    // This process hosts on a free port and a second copy of the start program joins it; with shareDiscoveries both share
    // discoveries and the joiner's first ones reach the host before play.
    static void TwoPlayers(bool shareDiscoveries, Action<ExampleSession, JoinedCopy> play)
    {
        int port = Port();
        // The host runs in this process through ExampleSession on that port. The using
        // declarations dispose the joiner before the host.
        using var s = new ExampleSession(null, "host", port.ToString());
        using var c = new JoinedCopy(port);
        if (shareDiscoveries)
        {
            s.Run(Discoveries);
            var traffic = Listen();
            c.Run(Discoveries);
            // With shareDiscoveries set, play starts only after a Data message has reached the
            // host.
            Assert.True(Exchange(s, c, () => traffic.Any(m => m.Method.Contains(".Data."))));
        }
        play(s, c);
    }

    /// <summary>
    /// Opens the presets tab, saves the current selection and names it "Ore run". Both players use
    /// these steps, and Offer finds the preset by that name.
    /// </summary>
    static readonly string[] SavePreset = { "press \"MapTracker Filters/Tabs/Presets\"", "press \"MapTracker Filters/Presets/Save current\"",
        "type \"MapTracker Filters/Presets/Name\" Ore run", "press \"MapTracker Filters/Presets/Save\"" };

    // Opens the share dialog on "Ore run", waits until the joiner is ready, sends, and waits for the prompt there.
    static void Offer(ExampleSession s, JoinedCopy c, bool open)
    {
        if (open) s.Run("press \"List/Content/Ore run/Share\"");
        string row = $"MapTracker Share Preset/Dialog/Players/Content/{c.Name}";
        // The joiner's row must read ready and contain a button before Share is pressed.
        Assert.True(Exchange(s, c, () => s.Run($"ui \"{row}\"").Contains(c.Name + " — ready\"\n") && s.Run($"ui \"{row}/Share\"").Contains("[button #")));
        Assert.Contains("pressed", s.Run($"press \"{row}/Share\""));
        // The prompt is open once its UI name is followed directly by a line break rather than by
        // (off).
        Assert.True(Exchange(s, c, () => Regex.IsMatch(c.Run("ui \"MapTracker Preset Offer\""), "MapTracker Preset Offer\r?\n")));
    }

    // The console command opens the filter window once the catalog is ready.
    static void Open(ExampleSession s)
    {
        // Waits up to 200 × 10 frames for the catalog before opening the window with the console
        // command.
        for (int i = 0; i < 200 && !Plugin.Instance.Catalog.Ready; i++) s.Run("frames 10");
        s.Run("console maptracker");
    }

    static void Open(JoinedCopy c)
    {
        // The joiner's catalog state can't be read from here, so the command is repeated until its
        // answer no longer asks to wait for the catalog.
        for (int i = 0; i < 200 && c.Run("console maptracker").Contains("wait for the catalog"); i++) c.Run("frames 10");
    }

    static string Status(ExampleSession s) => s.Run("ui \"MapTracker Share Preset/Dialog/Status\"");
    static IEnumerable<MarkerRecord> Shared(long peer) => Plugin.Instance.Tracking.Records.Where(r => r.shared && r.sourcePeer == peer);
    static MarkerRecord Record(string id) => Plugin.Instance.Tracking.Records.First(r => r.id == id);
    /// <summary>
    /// Requiring x over 200 skips pins near the origin and keeps only those where these tests spawn
    /// creatures. Null means the pin or its icon is missing.
    /// </summary>
    static Color? Tint(string name) => Minimap.instance.AllPins.FirstOrDefault(p => p.m_name == name && p.m_pos.x > 200f)?.m_iconElement?.color;

    // Lets both copies run in turns (half a second each) until done, at most rounds times.
    static bool Exchange(ExampleSession s, JoinedCopy c, Func<bool> done, int rounds = 60)
    {
        for (int i = 0; i < rounds; i++)
        {
            // Each copy runs 15 frames in turn, with a short sleep in between so network messages
            // can arrive.
            c.Run("frames 15"); Thread.Sleep(15);
            s.Run("frames 15"); Thread.Sleep(15);
            // done is checked after both turns. Because the loop simply returns false after the
            // last round, callers can also use it just to pass time.
            if (done()) return true;
        }
        return false;
    }

    // Records what reaches the mod's registered routed RPCs in this process.
    static List<(long Sender, string Method, string Value)> Listen()
    {
        var log = new List<(long, string, string)>();
        var functions = (Dictionary<string, Action<long, string>>)typeof(ZRoutedRpc)
            .GetField("m_functions", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(ZRoutedRpc.instance);
        // The keys are copied first because the loop writes back into the same dictionary. Only
        // handlers registered by this point are wrapped.
        foreach (string name in functions.Keys.ToList())
        {
            var handler = functions[name];
            // The wrapper logs first and then calls the original handler, so the mod still
            // receives every message.
            functions[name] = (sender, value) => { log.Add((sender, name, value)); handler(sender, value); };
        }
        return log;
    }

    static int Port()
    {
        // Starting at a random offset, each of the 20 ports from 27580 is tried once by briefly
        // binding a loopback listener.
        for (int i = 0, first = Random.Shared.Next(20); i < 20; i++)
            try { int port = 27580 + (first + i) % 20; var listener = new TcpListener(IPAddress.Loopback, port); listener.Start(); listener.Stop(); return port; }
            catch (SocketException) { }
        throw new InvalidOperationException("no free port in 27580-27599");
    }
}

// The second copy: `dotnet Example.dll <folder> join <port>`, commands written to its standard input, bounded waits.
sealed class JoinedCopy : IDisposable
{
    /// <summary>
    /// The folder name also serves as the joined player's name.
    /// </summary>
    public readonly string Folder = Path.Combine(Path.GetTempPath(), "maptracker-" + Guid.NewGuid().ToString("N"));
    readonly Process process;
    readonly StringBuilder output = new StringBuilder();

    public JoinedCopy(int port)
    {
        // Commands go to the child's standard input, and all of its output is collected.
        var info = new ProcessStartInfo("dotnet") { RedirectStandardInput = true, RedirectStandardOutput = true };
        foreach (string arg in new[] { Path.Combine(AppContext.BaseDirectory, "Example.dll"), Folder, "join", port.ToString() }) info.ArgumentList.Add(arg);
        process = Process.Start(info);
        // Output arrives on another thread, so every access to the buffer takes its lock.
        process.OutputDataReceived += (_, e) => { lock (output) output.AppendLine(e.Data); };
        process.BeginOutputReadLine();
        // The constructor returns only after the child prints ready;.
        Until(() => Text.Contains("ready;"), "start");
    }

    public string Name => Path.GetFileName(Folder);
    /// <summary>
    /// The first " #digits" in the output is taken as the joiner's peer id.
    /// </summary>
    public long Id => long.Parse(Regex.Match(Text, @" #(\d+)").Groups[1].Value);
    string Text { get { lock (output) return output.ToString(); } }

    /// <summary>Runs the lines and returns what they printed once they are done.</summary>
    public string Run(params string[] lines)
    {
        int start = Text.Length;
        // An extra "frames 00" is appended as a marker. Its echo followed by a t= line shows that
        // every earlier line has run, and only output since the call began is returned.
        foreach (string line in lines.Append("frames 00")) process.StandardInput.WriteLine(line);
        process.StandardInput.Flush();
        Until(() => Regex.IsMatch(Text.Substring(start), @"> frames 00\r?\nt="), string.Join("; ", lines));
        return Text.Substring(start);
    }

    void Until(Func<bool> done, string what)
    {
        var watch = Stopwatch.StartNew();
        while (!done())
        {
            // Gives up after 30 s, or as soon as the child has exited, and puts all of its output
            // in the exception.
            if (process.HasExited || watch.Elapsed > TimeSpan.FromSeconds(30)) throw new TimeoutException("joined copy: " + what + "\n" + Text);
            Thread.Sleep(5);
        }
    }

    public void Dispose()
    {
        // Asks the child to quit. An IOException means its input is already closed.
        try { process.StandardInput.WriteLine("quit"); process.StandardInput.Flush(); }
        catch (IOException) { }
        // If the child hasn't exited within 5 s, its whole process tree is killed.
        if (!process.WaitForExit(5000)) process.Kill(true);
        process.Dispose();
    }
}
