/*
 * Checks the sharing rules one unit at a time: which markers SharingDelta picks for each batch and
 * when unchanged ones are sent again, the inbox limits, the creature lease, and which
 * announcements and data packets a running session accepts. It also checks how filter presets are
 * offered, chunked, verified and answered between two PresetTransfer instances. Most tests pass
 * the clock in by hand as a float, so time moves only as the arguments say. The announcement test
 * starts an ExampleSession and calls the registered routed-RPC handlers through reflection, posing
 * as peer 42.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Text;
using MapTracker;
using UnityEngine;
using Xunit;

[Collection("host")]
public class SharingRuleTests
{
    /// <summary>
    /// The markers differ only in id and x, which lets a test move one by a set distance.
    /// </summary>
    static MarkerRecord Marker(string id, float x = 0f) => new MarkerRecord { id = id, type = "prefab:Rock", position = new Vector3(x, 0f, 0f) };
    static string[] Ids(List<MarkerRecord> batch) => batch.Select(r => r.id).ToArray();

    [Fact]
    public void DeltaSendsNewAndChangedMarkersUrgentFirst()
    {
        var delta = new SharingDelta();
        var records = Enumerable.Range(0, 10).Select(i => Marker("m" + i, i)).ToList();
        // The first batch holds eight of the ten new markers, in list order, and contains copies
        // rather than the records themselves.
        var batch = delta.Select(records, 0f, false);
        Assert.Equal(Enumerable.Range(0, 8).Select(i => "m" + i), Ids(batch));
        Assert.NotSame(records[0], batch[0]);
        // Commit records what was sent at time 0, so the next Select returns only the two left
        // over, and after that nothing until something changes.
        delta.Commit(batch, 0f);
        batch = delta.Select(records, 1f, false);
        Assert.Equal(new[] { "m8", "m9" }, Ids(batch));
        delta.Commit(batch, 1f);
        Assert.Empty(delta.Select(records, 2f, false));
        // A prioritized change goes ahead of one the scan finds, even while the scan idles.
        records[2].visited = true;
        records[5].completed = true;
        delta.Prioritize(records[5]);
        // At 2.05 both changed markers go out, and the prioritized m5 comes first even though m2
        // is earlier in the list.
        Assert.Equal(new[] { "m5", "m2" }, Ids(delta.Select(records, 2.05f, false)));
        // Unchanged markers come again after 120 s (15 s when observed); a forgotten one at once.
        delta.Commit(new[] { records[2], records[5] }, 2f);
        records[0].observed = true;
        delta.Commit(new[] { records[0] }, 2f);
        // Forget makes m9 due at once, so at 10 it is the only marker sent.
        delta.Forget("m9");
        batch = delta.Select(records, 10f, false);
        Assert.Equal(new[] { "m9" }, Ids(batch));
        delta.Commit(batch, 10f);
        // At 20, m0 is 18 s past its commit, which is beyond 15 s, while every other marker is
        // still under 120 s.
        Assert.Equal(new[] { "m0" }, Ids(delta.Select(records, 20f, false)));
        // At 130 every marker is at least 120 s past its last commit, m9 having gone at 10, so all
        // ten are due and the batch limit cuts them to eight.
        Assert.Equal(8, delta.Select(records, 130f, false).Count);
        // Creatures may drift 0.1 before they count as moved; static markers may not move at all.
        MarkerRecord wolf = Marker("wolf"), moved = Marker("wolf", 0.05f);
        // A creature moved by 0.05 still counts as equal. With the last flag false, any movement
        // counts as a change.
        Assert.True(SharingDelta.Equivalent(wolf, moved, true));
        Assert.False(SharingDelta.Equivalent(wolf, moved, false));
        var creatures = new SharingDelta();
        creatures.Commit(new[] { wolf }, 0f);
        // Pruning against an empty set of live ids makes the committed wolf due again, although it
        // did not change.
        creatures.Prune(new HashSet<string>());
        Assert.Equal(new[] { "wolf" }, Ids(creatures.Select(new[] { wolf }, 1f, true)));
    }

    [Fact]
    public void InboxHoldsOnePacketPerSenderWithinItsLimits()
    {
        var inbox = new SharingInbox();
        // Empty packets are refused. The limit counts UTF-8 bytes, so 4097 ASCII characters and
        // 2100 'é' (4200 bytes) both exceed 4096.
        Assert.False(inbox.Enqueue(1, ""));
        Assert.False(inbox.Enqueue(1, new string('x', 4097)));
        Assert.False(inbox.Enqueue(1, new string('é', 2100)));
        Assert.True(inbox.Enqueue(1, "a"));
        // A sender with a packet waiting cannot queue a second one until the first is taken.
        Assert.False(inbox.Enqueue(1, "b"));
        for (long peer = 2; peer <= 32; peer++) Assert.True(inbox.Enqueue(peer, "x"));
        // Thirty-two senders fill the inbox, so the 33rd is refused.
        Assert.False(inbox.Enqueue(33, "x"));
        var first = inbox.Take();
        Assert.Equal((1L, "a"), (first.Peer, first.Json));
        // Take returns the oldest packet first, and after that peer 1 may queue again.
        Assert.True(inbox.Enqueue(1, "b"));
        inbox.Clear();
        Assert.Null(inbox.Take());
        // Sixteen full packets come to 16 × 4096 = 65,536 bytes in total, and past that even a
        // one-byte packet from a new sender is refused.
        for (long peer = 1; peer <= 16; peer++) Assert.True(inbox.Enqueue(peer, new string('x', 4096)));
        Assert.False(inbox.Enqueue(17, "x"));
    }

    [Fact]
    public void CreatureLeaseGrowsWithCreaturesAndRecipients()
    {
        // The lease grows with both counts and stays within 30 to 180 s. For 100 creatures it is
        // 40 s with one recipient and 78 s with ten, and 1000 creatures reach the 180 s cap.
        Assert.Equal(30, CreatureSharingLease.Seconds(0, 0));
        Assert.Equal(40, CreatureSharingLease.Seconds(100, 1));
        Assert.Equal(78, CreatureSharingLease.Seconds(100, 10));
        Assert.Equal(180, CreatureSharingLease.Seconds(1000, 1));
        // Clamp holds any value to the same range of 30 to 180 s.
        Assert.Equal(new[] { 30, 60, 180 }, new[] { 5, 60, 500 }.Select(CreatureSharingLease.Clamp));
    }

    [Fact]
    public void IncomingAnnouncementsAndPacketsAreChecked()
    {
        using var s = new ExampleSession();
        s.Run("config Sharing \"Share creature positions\" true", "frames 30");
        // ZRoutedRpc's private m_functions table is read by reflection so the handlers can be
        // called directly with any sender id.
        var functions = (Dictionary<string, Action<long, string>>)typeof(ZRoutedRpc)
            .GetField("m_functions", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(ZRoutedRpc.instance);
        const long peer = 42;
        string session = Guid.NewGuid().ToString("N"), world = ZNet.instance.GetWorldUID().ToString();
        string Packet(Action<SharingPacket> change = null, int count = 1)
        {
            var packet = new SharingPacket { world = world, session = session, sequence = 1, kind = "creatures", creatureLeaseSeconds = 30,
                markers = Enumerable.Range(0, count).Select(i => new MarkerRecord { id = "42:" + i, type = "prefab:Greydwarf",
                    position = new Vector3(5f + i, 0f, 5f), creatureLevel = 1, creatureRelation = 1 }).ToList() };
            change?.Invoke(packet);
            return DataJson.WriteNetwork(packet);
        }
        // Feeds one packet as if it came from peer 42, runs two frames and reports whether any
        // record shared by that peer exists. Once a packet is accepted this stays true, so every
        // refused case must come before the accepted one.
        bool Received(string json)
        {
            functions["MapTracker.Discoveries.Data.v3"](peer, json);
            s.Run("frames 2");
            return Plugin.Instance.Tracking.Records.Any(r => r.shared && r.sourcePeer == peer);
        }
        // Data from a sender whose announcement was refused is dropped.
        foreach (string hello in new[] { $"3:999:{session}:1:1", $"3:{world}:not-a-session:1:1", $"3:{world}:{session}:2:1",
            $"2:{world}:{session}:1:1", $"3:{world}:{session}:1:1:1" })
            functions["MapTracker.Discoveries.Hello.v3"](peer, hello);
        // A valid announcement sent under this process's own UID does not admit peer 42.
        functions["MapTracker.Discoveries.Hello.v3"](ZNet.GetUID(), $"3:{world}:{session}:1:1");
        Assert.False(Received(Packet()));
        // Only this announcement admits peer 42, so the checks that follow test the packet rules
        // alone.
        functions["MapTracker.Discoveries.Hello.v3"](peer, $"3:{world}:{session}:0:1");
        // Packets with more than 8 markers, a lease outside 30-180 s, or another schema, session or kind are refused.
        Assert.False(Received(Packet(count: 9)));
        Assert.False(Received(Packet(p => p.creatureLeaseSeconds = 29)));
        Assert.False(Received(Packet(p => p.creatureLeaseSeconds = 181)));
        Assert.False(Received(Packet(p => p.schema = 3)));
        Assert.False(Received(Packet(p => p.session = Guid.NewGuid().ToString("N"))));
        Assert.False(Received(Packet(p => p.kind = "pins")));
        Assert.False(Received("{not json"));
        // Eight markers is the most one packet may carry, and all eight become shared records from
        // peer 42.
        Assert.True(Received(Packet(count: 8)));
        Assert.Equal(8, Plugin.Instance.Tracking.Records.Count(r => r.shared && r.sourcePeer == peer));
    }

    [Fact]
    public void PresetTransferChunksAndChecksTheDigest()
    {
        // Three hundred types with mixed selected, keep and notify values, including null notify,
        // make the encoded preset large enough to need several chunks.
        var types = Enumerable.Range(0, 300).ToDictionary(i => "prefab:" + Guid.NewGuid().ToString("N"),
            i => new FilterPresetType { selected = i % 2 == 0, keep = i % 3 == 0, notify = i % 5 == 0 ? true : null });
        var preset = new FilterPreset { name = "Big", types = types };
        FilterPreset saved = null;
        (PresetTransfer sender, PresetTransfer receiver, List<PresetMessage> chunks) Deliver()
        {
            var from = new PresetTransfer("w", _ => null);
            var to = new PresetTransfer("w", p => { saved = p; return p.name + " (2)"; });
            from.Start(2, preset, 0f, "B");
            to.Receive(1, "A", from.Take().Message, 0f, false);
            to.Decide(true, 1f);
            from.Receive(2, "B", to.Take().Message, 1f, false);
            var list = new List<PresetMessage>();
            // Each taken delivery is reported back with Sent, and the loop ends when Take returns
            // null.
            for (var d = from.Take(); d != null; d = from.Take()) { list.Add(d.Message); from.Sent(d); }
            return (from, to, list);
        }
        var (sender, receiver, parts) = Deliver();
        Assert.True(parts.Count > 1 && parts.All(p => p.kind == "chunk"));
        // With every chunk sent but no confirmation received yet, progress stops at 99.
        Assert.Equal((99, "Waiting for save confirmation"), (sender.OutgoingProgress.Percent, sender.OutgoingProgress.Phase));
        // Parts may come in any order and twice.
        foreach (var part in parts.AsEnumerable().Reverse().Prepend(parts[^1])) receiver.Receive(1, "A", part, 2f, false);
        Assert.Equal(types.Count, saved.types.Count);
        var key = types.Keys.First();
        // This relies on Keys.First() giving the first inserted key, i = 0. That key has all three
        // flags set, so a set notify must come through as true.
        Assert.Equal((true, true, (bool?)true), (saved.types[key].selected, saved.types[key].keep, saved.types[key].notify));
        Assert.Equal("Preset “Big (2)” added. Apply it from Presets when ready.", receiver.Notice);
        sender.Receive(2, "B", receiver.Take().Message, 3f, false);
        // Only the receiver's answer moves the sender to 100.
        Assert.Equal((100, "Preset added to the player's list."), (sender.OutgoingProgress.Percent, sender.Status));

        // A part that doesn't match the offer's digest saves nothing and tells the sender.
        saved = null;
        (sender, receiver, parts) = Deliver();
        // Flipping all bits of byte 10 in the first part's decoded data keeps it valid base64 but
        // breaks the digest.
        var bytes = Convert.FromBase64String(parts[0].data);
        bytes[10] ^= 0xff;
        parts[0].data = Convert.ToBase64String(bytes);
        foreach (var part in parts) receiver.Receive(1, "A", part, 2f, false);
        Assert.Null(saved);
        Assert.Equal("Could not save the shared preset. Existing presets were kept.", receiver.Notice);
        // The receiver's failure answer sets the sender's status instead of completing the
        // transfer.
        sender.Receive(2, "B", receiver.Take().Message, 3f, false);
        Assert.Equal("Preset could not be saved by the player.", sender.Status);
    }

    [Fact]
    public void PresetOffersAndContentsAreChecked()
    {
        var sender = new PresetTransfer("w", _ => null);
        sender.Start(2, new FilterPreset { name = "Ore", types = { ["prefab:Rock"] = new FilterPresetType { selected = true } } }, 0f);
        // A transfer handles one outgoing preset at a time, so a second Start throws.
        Assert.Throws<InvalidOperationException>(() => sender.Start(3, new FilterPreset { name = "Other" }, 0f));
        var offer = sender.Take().Message;
        // Makes a changed copy of the offer by a JSON round trip, leaving the original intact for
        // the later valid delivery.
        PresetMessage With(Action<PresetMessage> change)
        {
            var copy = DataJson.Read<PresetMessage>(DataJson.Write(offer, false));
            change(copy);
            return copy;
        }
        var receiver = new PresetTransfer("w", _ => null);
        // Neither the offer received with the last flag set nor any of the altered copies below
        // leaves a pending offer.
        receiver.Receive(1, "A", offer, 0f, true);
        // Each copy breaks one field: the part count, the hash, the world, a byte count of 70000,
        // a blank name or an id of "42".
        foreach (var bad in new[] { With(m => m.parts++), With(m => m.hash = new string('z', 64)), With(m => m.world = "x"),
            With(m => m.bytes = 70000), With(m => m.name = " "), With(m => m.id = "42") })
            receiver.Receive(1, "A", bad, 0f, false);
        Assert.Null(receiver.Pending);
        receiver.Receive(1, "A", offer, 0f, false);
        Assert.NotNull(receiver.Pending);
        // Declining queues a decline message for the sender.
        receiver.Decide(false, 1f);
        Assert.Equal("decline", receiver.Take().Message.kind);
        // The same player may offer again only after 30 s.
        receiver.Receive(1, "A", With(m => m.id = Guid.NewGuid().ToString("N")), 20f, false);
        Assert.Null(receiver.Pending);
        receiver.Receive(1, "A", With(m => m.id = Guid.NewGuid().ToString("N")), 31f, false);
        Assert.NotNull(receiver.Pending);

        // Encoding refuses an empty name, and decoding refuses bytes that are not a packed preset,
        // both with InvalidDataException.
        Assert.Throws<InvalidDataException>(() => PresetCodec.Encode(new FilterPreset { name = "" }));
        Assert.Throws<InvalidDataException>(() => PresetCodec.Decode(new byte[] { 1, 2, 3 }));
        // Notify's value bit without its presence bit is not a preset.
        var packed = new MemoryStream();
        // leaveOpen keeps packed usable, and the GZipStream is disposed before ToArray so that the
        // compressed data is complete.
        using (var gzip = new GZipStream(packed, CompressionMode.Compress, true))
            gzip.Write(Encoding.UTF8.GetBytes("{\"name\":\"x\",\"types\":{\"prefab:Rock\":8}}"));
        Assert.Throws<InvalidDataException>(() => PresetCodec.Decode(packed.ToArray()));
    }
}
