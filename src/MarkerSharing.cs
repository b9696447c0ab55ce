/*
 * Shares the local player's own map discoveries, creature sightings and navigation targets with
 * other players in the same world over four routed RPC methods. Tick is the driver: it rebinds
 * handlers when the routed RPC instance changes, resets on a world change, refreshes snapshots on
 * timers, and then attempts at most one outgoing message: a queued control reply first, then the
 * periodic hello, then one data packet for the next peer in round-robin order. Peers are learned
 * from hello and ack announcements. Incoming data is queued in an inbox and handled one item per
 * Tick, and a processed reply carrying the packet's sequence goes back to the sender. A global
 * byte budget, per-peer budgets and a socket congestion check limit how much is sent.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace MapTracker
{
    internal sealed class MarkerSharing
    {
        /// <summary>
        /// Each name is registered with a string payload in Tick, so both sides must use identical
        /// names for messages to arrive.
        /// </summary>
        private const string Hello = "MapTracker.Discoveries.Hello.v3";
        private const string Ack = "MapTracker.Discoveries.Ack.v3";
        private const string Data = "MapTracker.Discoveries.Data.v3";
        private const string Processed = "MapTracker.Discoveries.Processed.v3";
        private readonly Plugin host;
        private ZRoutedRpc rpc;
        /// <summary>
        /// Peers are keyed by sender UID, and order holds the same ids so cursor can walk them
        /// round-robin.
        /// </summary>
        private readonly Dictionary<long, SharingPeer> peers = new Dictionary<long, SharingPeer>();
        private readonly List<long> order = new List<long>();
        /// <summary>
        /// A dictionary holds at most one queued reply per destination, so a newer reply for a peer
        /// overwrites the older one.
        /// </summary>
        private readonly Dictionary<long, Control> controls = new Dictionary<long, Control>();
        private readonly SharingInbox inbox = new SharingInbox();
        private SharingBudget budget = NewBudget();
        /// <summary>
        /// The session is a fresh 32-digit hex GUID after every Reset, so peers see a different
        /// session and Remember drops their old state for this sender.
        /// </summary>
        private string world; private long worldUid; private string session = Guid.NewGuid().ToString("N");
        private bool active; private int cursor; private float nextHello, nextSend, nextSnapshot, nextCreatureSnapshot, nextTargetSend;
        private IReadOnlyList<MarkerRecord> discoveries = EmptyDiscoveries;
        private static readonly MarkerRecord[] EmptyDiscoveries = new MarkerRecord[0];
        private List<MarkerRecord> creatures = new List<MarkerRecord>();
        private readonly HashSet<string> currentCreatures = new HashSet<string>();
        private string advertised;
        private bool advertisedMarkers, advertisedCreatures;
        private static SharingBudget NewBudget()
        {
            return new SharingBudget(8192f, 4224f);
        }
        /// <summary>
        /// Holds a method name and payload queued for one destination UID.
        /// </summary>
        private sealed class Control { internal string Method, Value; }
        internal MarkerSharing(Plugin plugin) { host = plugin; }
        private bool Interested { get { return host.Enabled.Value && (host.ShareMarkers.Value || host.ShareCreatures.Value); } }
        /// <summary>
        /// The format is "3:&lt;world uid&gt;:&lt;session&gt;:&lt;markers&gt;:&lt;creatures&gt;",
        /// for example "3:42:&lt;32 hex&gt;:1:0" for a player sharing markers but not creatures.
        /// SameWorld checks exactly this shape.
        /// </summary>
        private string Announcement
        { get { return "3:" + world + ":" + session + ":" + (host.ShareMarkers.Value ? "1" : "0") + ":" + (host.ShareCreatures.Value ? "1" : "0"); } }
        internal void Tick()
        {
            // Leaving the shareable state drops all peers, so turning sharing back on starts over
            // with a new session.
            if (!Interested) { if (active) Reset(); return; }
            if (Player.m_localPlayer == null || ZNet.instance == null || ZRoutedRpc.instance == null) { if (active) Reset(); return; }
            long uid = ZNet.instance.GetWorldUID();
            // A new routed RPC instance means a new connection, so old peers are discarded before
            // the four handlers are registered on it.
            if (rpc != ZRoutedRpc.instance)
            {
                Reset(); rpc = ZRoutedRpc.instance;
                rpc.Register<string>(Hello, ReceiveHello); rpc.Register<string>(Ack, ReceiveAck);
                rpc.Register<string>(Data, ReceiveData); rpc.Register<string>(Processed, ReceiveProcessed);
            }
            if (world == null || worldUid != uid)
            {
                Reset();
                worldUid = uid;
                world = uid.ToString();
            }
            // Nothing is sent until catalog and tracking are ready, and active stays false until
            // then, so a later disable does not trigger Reset.
            if (!host.Catalog.Ready || !host.Tracking.Ready) return;
            active = true; float now = Time.realtimeSinceStartup;
            // When either share setting changes, the hello is moved to now so peers learn the new
            // flags without waiting up to 30 seconds.
            if (advertised == null || advertisedMarkers != host.ShareMarkers.Value
                || advertisedCreatures != host.ShareCreatures.Value)
            {
                advertisedMarkers = host.ShareMarkers.Value;
                advertisedCreatures = host.ShareCreatures.Value;
                advertised = Announcement;
                nextHello = now;
            }
            // Only one inbox item is handled per Tick, which spreads parsing cost over frames.
            ProcessIncoming(now);
            if (now >= nextSnapshot)
            {
                discoveries = host.ShareMarkers.Value
                    ? host.Tracking.OwnDiscoveries() : EmptyDiscoveries;
                nextSnapshot = now + 2f;
            }
            // With creature sharing off, both the local snapshot and every peer's creature delta
            // are cleared. With it on, creatures are re-read every 0.5 seconds and discoveries
            // every 2 seconds.
            if (!host.ShareCreatures.Value)
            {
                creatures.Clear();
                foreach (SharingPeer item in peers.Values) item.Creatures.Reset();
            }
            else if (now >= nextCreatureSnapshot)
            {
                creatures = host.Tracking.OwnCreatures();
                nextCreatureSnapshot = now + .5f;
                // The ids of creatures still reported are collected so each peer's creature delta
                // can prune entries for creatures that have disappeared.
                currentCreatures.Clear();
                foreach (MarkerRecord item in creatures) currentCreatures.Add(item.id);
                foreach (SharingPeer peer in peers.Values) peer.Creatures.Prune(currentCreatures);
            }
            if (!host.ShareMarkers.Value) foreach (SharingPeer peer in peers.Values) peer.Target = null;
            // Send pushes nextSend 0.1 seconds ahead, so data goes out at most about ten times a
            // second, and not at all while any socket queue is full.
            if (now < nextSend || Congested()) return;
            long destination = 0;
            Control control = null;
            // Only the first control entry is taken. If its Send fails it stays queued, and the
            // method returns either way so a reply never shares a Tick with hello or data.
            foreach (KeyValuePair<long, Control> item in controls) { destination = item.Key; control = item.Value; break; }
            if (control != null) { if (Send(destination, control.Method, control.Value, now, null)) controls.Remove(destination); return; }
            // A successful hello is repeated every 30 seconds. Remote peers drop a sender silent
            // for 90 seconds, so about three missed hellos end a peer.
            if (now >= nextHello)
            { if (Send(0, Hello, Announcement, now, null)) nextHello = now + 30f; return; }
            if (order.Count == 0) return;
            // A destination that cannot accept one bounded message must not
            // block discoveries to every later peer in the round-robin order.
            for (int tried = 0, count = order.Count; tried < count && order.Count > 0; tried++)
            {
                // The cursor is advanced before any skip, so the next Tick starts after this peer
                // even when this one sent nothing.
                if (cursor >= order.Count) cursor = 0;
                long id = order[cursor++];
                SharingPeer peer;
                if (!peers.TryGetValue(id, out peer)) { order.Remove(id); continue; }
                if (now - peer.Seen > 90f) { RemovePeer(id); continue; }
                // 512 bytes is a cheap pre-check on both budgets before any JSON is built. A peer
                // that fails it is skipped, not waited on.
                if (!peer.Budget.Allows(512, now) || !budget.Allows(512, now)) continue;
                // A pending packet whose kind is no longer allowed, by the local setting or by the
                // peer's latest flags, is dropped and the matching delta is reset. Otherwise it is
                // retried below.
                if (peer.Pending != null)
                {
                    if (peer.Pending.kind == "creatures" && (!host.ShareCreatures.Value
                        || !peer.AcceptsCreatures)
                        || ((peer.Pending.kind == "discoveries" || peer.Pending.kind == "target")
                        && (!host.ShareMarkers.Value || !peer.AcceptsDiscoveries)))
                    {
                        if (peer.Pending.kind == "creatures") peer.Creatures.Reset();
                        else if (peer.Pending.kind == "discoveries") peer.Static.Reset();
                        peer.Pending = null;
                        peer.PendingJson = null;
                        peer.PendingSent = false;
                    }
                    else
                    {
                        // A sent packet is left alone for 8 seconds and then resent with the same
                        // JSON and sequence. The return ends this Tick even if Send fails.
                        if (peer.PendingSent && now - peer.Attempt < 8f) continue;
                        if (Send(id, Data, peer.PendingJson, now, peer))
                        { peer.Attempt = now; peer.PendingSent = true; }
                        return;
                    }
                }
                SharingPacket packet;
                // A queued navigation target takes precedence over marker batches for this peer.
                if (peer.Target != null && peer.AcceptsTargets)
                    packet = new SharingPacket { world = world, session = session, sequence = peer.NextSequence,
                        kind = "target", target = peer.Target };
                else
                {
                    bool staticSharing = host.ShareMarkers.Value && peer.AcceptsDiscoveries;
                    bool creatureSharing = host.ShareCreatures.Value && peer.AcceptsCreatures;
                    if (!staticSharing && !creatureSharing) continue;
                    // When both kinds are allowed, NextCreatures alternates them: with it true,
                    // creatures go now, the flag flips to false, and that peer's next packet is
                    // discoveries.
                    bool sendCreatures = creatureSharing
                        && (!staticSharing || peer.NextCreatures);
                    peer.NextCreatures = !peer.NextCreatures;
                    SharingDelta delta = sendCreatures ? peer.Creatures : peer.Static;
                    List<MarkerRecord> batch = delta.Select(
                        sendCreatures ? creatures : discoveries, now, sendCreatures);
                    // An empty batch means this peer has nothing to receive of that kind, so the
                    // next peer is tried.
                    if (batch.Count == 0) continue;
                    packet = new SharingPacket { world = world, session = session, sequence = peer.NextSequence,
                        markers = batch, kind = sendCreatures ? "creatures" : "discoveries" };
                    // The lease sent with creatures depends on how many creatures are being shared
                    // and how many peers there are.
                    if (sendCreatures) packet.creatureLeaseSeconds = CreatureSharingLease.Seconds(
                        creatures.Count, peers.Count);
                }
                string json = DataJson.WriteNetwork(packet);
                // Markers are dropped from the end until the JSON fits PacketBytes, keeping at
                // least one. If a single marker still does not fit, the packet is abandoned and no
                // sequence number is used.
                while (System.Text.Encoding.UTF8.GetByteCount(json) > SharingBudget.PacketBytes && packet.markers?.Count > 1)
                { packet.markers.RemoveAt(packet.markers.Count - 1); json = DataJson.WriteNetwork(packet); }
                if (System.Text.Encoding.UTF8.GetByteCount(json) <= SharingBudget.PacketBytes)
                {
                    // The packet becomes pending before Send, so a failed Send is retried through
                    // the pending branch. The sequence advances either way so the next packet gets
                    // a new number.
                    peer.Pending = packet;
                    peer.PendingJson = json;
                    peer.PendingSent = false;
                    if (Send(id, Data, json, now, peer)) { peer.Attempt = now; peer.PendingSent = true; }
                    peer.NextSequence++;
                    if (packet.kind == "target") peer.Target = null;
                    return;
                }
            }
        }
        /// <summary>
        /// Reports congestion when any ready peer's socket send queue has reached SocketQueueBytes.
        /// </summary>
        private static bool Congested()
        {
            foreach (ZNetPeer peer in ZNet.instance.GetPeers())
                if (peer.IsReady() && peer.m_socket != null && peer.m_socket.GetSendQueueSize() >= SharingBudget.SocketQueueBytes) return true;
            return false;
        }
        /// <summary>
        /// The cost is the UTF-8 payload plus EnvelopeBytes. The global budget and the peer's
        /// budget, when a peer is given, must both allow it. Both are charged only after the
        /// invoke.
        /// </summary>
        private bool Send(long destination, string method, string json, float now, SharingPeer peer)
        {
            int bytes = System.Text.Encoding.UTF8.GetByteCount(json) + SharingBudget.EnvelopeBytes;
            // Reserve before sending so several calls in one frame cannot
            // oversubscribe the directed channel.
            if (!budget.Allows(bytes, now) || (peer != null && !peer.Budget.Allows(bytes, now))) return false;
            rpc.InvokeRoutedRPC(destination, method, json); budget.Spend(bytes);
            if (peer != null) peer.Budget.Spend(bytes);
            nextSend = now + .1f; return true;
        }
        /// <summary>
        /// Rejects the local UID, announcements longer than 80 characters, and anything that is not
        /// five fields with a matching world, an "N"-format GUID and two 0/1 flags.
        /// </summary>
        private bool SameWorld(long sender, string announcement)
        {
            if (!Interested || Player.m_localPlayer == null || sender == ZNet.GetUID() || world == null
                || announcement == null || announcement.Length > 80) return false;
            string[] fields = announcement.Split(':');
            Guid ignored;
            return fields.Length == 5 && fields[0] == "3" && fields[1] == world
                && Guid.TryParseExact(fields[2], "N", out ignored)
                && (fields[3] == "0" || fields[3] == "1") && (fields[4] == "0" || fields[4] == "1");
        }
        /// <summary>
        /// The same sender announcing a new session is removed and recreated, so its sequence and
        /// delta state start over. At most 32 peers are kept, and announcements from further
        /// senders are ignored.
        /// </summary>
        private void Remember(long sender, string announcement)
        {
            string peerSession = announcement.Split(':')[2];
            SharingPeer existing;
            if (peers.TryGetValue(sender, out existing) && existing.Session != peerSession)
                RemovePeer(sender);
            SharingPeer peer;
            if (!peers.TryGetValue(sender, out peer))
            {
                if (peers.Count >= 32) return;
                peers.Add(sender, peer = new SharingPeer()); order.Add(sender);
                // The discovery delta asks tracking which records are still outbound or retained
                // and how to prepare each one for sharing.
                peer.Static.Current = host.Tracking.ContainsOutboundDiscovery;
                peer.Static.Retained = host.Tracking.ContainsDiscovery;
                peer.Static.Prepare = host.Tracking.PrepareSharedDiscovery;
            }
            peer.Session = peerSession;
            // Reading fixed positions relies on SameWorld having validated the shape: in
            // "...:1:0", length-3 is '1' (markers) and length-1 is '0' (creatures).
            bool markers = announcement[announcement.Length - 3] == '1';
            bool creatures = announcement[announcement.Length - 1] == '1';
            // A peer that starts accepting a kind again gets that delta reset. Targets follow the
            // markers flag.
            if (markers && !peer.AcceptsDiscoveries) peer.Static.Reset();
            if (creatures && !peer.AcceptsCreatures) peer.Creatures.Reset();
            peer.AcceptsDiscoveries = peer.AcceptsTargets = markers;
            peer.AcceptsCreatures = creatures;
            if (!markers) peer.Target = null;
            peer.Seen = Time.realtimeSinceStartup;
        }
        private void ReceiveHello(long sender, string announcement)
        {
            if (!SameWorld(sender, announcement)) return;
            Remember(sender, announcement);
            // An Ack is queued only for a stored peer with no reply already waiting, so a queued
            // Processed reply is not replaced by it.
            if (peers.ContainsKey(sender) && !controls.ContainsKey(sender))
                controls[sender] = new Control { Method = Ack, Value = Announcement };
        }
        private void ReceiveAck(long sender, string announcement)
        { if (SameWorld(sender, announcement)) Remember(sender, announcement); }
        internal void PrioritizeDiscovery(MarkerRecord record)
        {
            // Only the player's own static, non-shared records that tracking still treats as
            // outbound are moved up in each accepting peer's discovery delta.
            if (!Interested || !host.ShareMarkers.Value || record == null || record.shared
                || record.dynamic || !host.Tracking.ContainsOutboundDiscovery(record)) return;
            foreach (SharingPeer peer in peers.Values)
                if (peer.AcceptsDiscoveries) peer.Static.Prioritize(record);
        }
        internal void ForgetDiscovery(string id)
        {
            foreach (SharingPeer peer in peers.Values) peer.Static.Forget(id);
        }
        internal void SendNavigationTarget(Vector3 position, string name, string type = null, string objectId = null)
        {
            float now = Time.realtimeSinceStartup;
            // The caption is applied before NavigationShare.Allowed checks the share. One target
            // per 0.5 seconds is accepted, and it is also selected on the local map.
            NavigationShare share = new NavigationShare { world = world,
                name = NavigationShare.Caption(name), position = position, type = type, objectId = objectId };
            if (rpc == null || now < nextTargetSend
                || !NavigationShare.Allowed(share, world, host.Enabled.Value, host.ShareMarkers.Value)) return;
            foreach (SharingPeer peer in peers.Values)
                if (now - peer.Seen <= 90f && peer.AcceptsTargets) peer.Target = share;
            host.Tracking.Discoveries.SelectSharedTarget(Minimap.instance, position, share.name, type, objectId);
            nextTargetSend = now + .5f;
        }
        private void ReceiveData(long sender, string json)
        {
            SharingPeer peer;
            // Data is accepted only from a known peer heard within 90 seconds. Parsing waits for
            // ProcessIncoming.
            if (!Interested || world == null || !peers.TryGetValue(sender, out peer)
                || Time.realtimeSinceStartup - peer.Seen > 90f) return;
            inbox.Enqueue(sender, json);
        }
        private void ReceiveProcessed(long sender, string value)
        {
            SharingPeer peer;
            if (!Interested || world == null || !peers.TryGetValue(sender, out peer)) return;
            // The expected reply is "<world>:<our session>:<their session>:<sequence>", the mirror
            // of what ProcessIncoming builds. A confirmed sequence also counts as the peer being
            // alive.
            string prefix = world + ":" + session + ":" + peer.Session + ":"; int sequence;
            if (value == null || value.Length > 128 || !value.StartsWith(prefix, StringComparison.Ordinal)
                || !int.TryParse(value.Substring(prefix.Length), out sequence)) return;
            if (peer.Confirm(sequence, Time.realtimeSinceStartup)) peer.Seen = Time.realtimeSinceStartup;
        }
        private void ProcessIncoming(float now)
        {
            SharingInbox.Item item = inbox.Take();
            SharingPeer peer;
            if (item == null || !peers.TryGetValue(item.Peer, out peer)) return;
            try
            {
                SharingPacket packet = DataJson.Read<SharingPacket>(item.Json);
                // Packets need schema 2, this world, the peer's current session and a positive
                // sequence. A rejected packet gets no processed reply.
                if (packet == null || packet.schema != 2 || packet.world != world
                    || packet.session != peer.Session || packet.sequence <= 0) return;
                // Only sequences above LastReceived are applied. Older or repeated ones skip to
                // the reply below without touching tracking.
                if (packet.sequence > peer.LastReceived)
                {
                    if (packet.kind == "target")
                    {
                        if (host.ShareMarkers.Value)
                        {
                            if (!NavigationShare.Allowed(packet.target, world, host.Enabled.Value, true)) return;
                            NavigationShare target = packet.target;
                            host.Tracking.Discoveries.SelectSharedTarget(Minimap.instance, target.position,
                                NavigationShare.Caption(target.name), target.type, target.objectId);
                        }
                    }
                    else
                    {
                        // More than 8 markers, an unknown kind, or a lease outside the
                        // CreatureSharingLease range rejects the packet without a reply.
                        if (packet.markers == null || packet.markers.Count > 8
                            || (packet.kind != "discoveries" && packet.kind != "creatures")) return;
                        if (packet.kind == "creatures" && (packet.creatureLeaseSeconds < CreatureSharingLease.Minimum
                            || packet.creatureLeaseSeconds > CreatureSharingLease.Maximum)) return;
                        if (packet.kind == "discoveries" && host.ShareMarkers.Value)
                            host.Tracking.ReceiveDiscoveries(item.Peer, packet.markers);
                        else if (packet.kind == "creatures" && host.ShareCreatures.Value)
                            host.Tracking.ReceiveCreatures(item.Peer, packet.markers,
                                packet.creatureLeaseSeconds);
                    }
                    // LastReceived advances even when the local setting for that kind is off, so
                    // such packets are still answered and not sent again.
                    peer.LastReceived = packet.sequence;
                }
                // A duplicate is current evidence that the sender lost an
                // acknowledgment, so acknowledge it again.
                peer.Seen = now;
                // The reply overwrites any Ack still queued for this peer. A packet that fails to
                // parse throws into the empty catch and gets no reply.
                controls[item.Peer] = new Control { Method = Processed, Value = world + ":" + packet.session + ":"
                    + session + ":" + packet.sequence.ToString() };
            }
            catch (Exception) { }
        }
        /// <summary>
        /// Removes the peer from all three collections so no stale id remains in the round-robin
        /// order or the reply queue.
        /// </summary>
        private void RemovePeer(long id) { peers.Remove(id); order.Remove(id); controls.Remove(id); }
        /// <summary>
        /// Setting world to null makes the next Tick re-read the world UID. Zeroed timers make the
        /// hello and both snapshots due right away. The RPC registration is kept.
        /// </summary>
        private void Reset()
        {
            world = null; active = false; peers.Clear(); order.Clear(); controls.Clear(); inbox.Clear();
            discoveries = EmptyDiscoveries; creatures.Clear(); cursor = 0; budget = NewBudget(); currentCreatures.Clear();
            session = Guid.NewGuid().ToString("N"); advertised = null;
            nextHello = nextSnapshot = nextCreatureSnapshot = nextSend = nextTargetSend = 0f;
        }
    }
}
