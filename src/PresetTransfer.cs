/*
 * Moves one filter preset between two peers through an offer, accept, chunk and confirm exchange,
 * with at most one outgoing and one incoming transfer at once. The sender calls Start, then
 * repeatedly calls Take, checks CanSend, delivers the item and reports it to Sent; the offer goes
 * first, and chunks follow only after Receive sees the peer's accept. On the recipient, Receive
 * holds the offer as Pending and Decide queues an accept or decline. Arriving chunks are
 * reassembled, checksummed, decoded and saved before a saved or failed reply is queued. Tick drops
 * stalled or offline transfers and expires progress displays and rate-limit entries.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace MapTracker;

/// <summary>
/// Explicit one-preset-at-a-time delivery. The recipient must acknowledge acceptance,
/// and nothing is saved until a complete checksum matches.
/// </summary>
internal sealed class PresetTransfer
{
    internal sealed class Progress
    {
        internal string Name, Player, Phase;
        internal int Bytes, Total;
        internal bool Active = true, Saved;
        internal float VisibleUntil = float.PositiveInfinity;
        /// <summary>
        /// Percent stays below 100 until the transfer is marked saved, so a fully sent but
        /// unconfirmed preset shows 99. The long cast keeps Bytes*100 from overflowing. Example:
        /// 500 of 2000 bytes gives 25.
        /// </summary>
        internal int Percent => Saved ? 100 : Total > 0 ? Math.Min(99, (int)((long)Bytes * 100 / Total)) : 0;

        internal void Finish(string phase, float now, bool saved = false)
        {
            // Ends the transfer for display only: a saved result stays visible for 5 seconds and
            // any other outcome for 8, after which Tick clears the progress.
            Active = false; Saved = saved; Phase = phase; VisibleUntil = now + (saved ? 5 : 8);
        }
    }

    internal sealed class Incoming
    {
        internal long Peer; internal string Sender; internal PresetMessage Offer; internal float Expires;
        /// <summary>
        /// Chunks holds one slot per announced part, filled by part index. Count counts filled
        /// slots, so completion is detected without scanning the array.
        /// </summary>
        internal bool Accepted; internal byte[][] Chunks; internal int Count;
    }
    internal sealed class Delivery
    {
        internal long Peer; internal PresetMessage Message;
    }

    internal readonly string World;
    private readonly Func<FilterPreset, string> save;
    /// <summary>
    /// Control replies (accept, decline, saved, failed) waiting to go out. Reply caps this queue at
    /// 8 and drops anything beyond that.
    /// </summary>
    private readonly Queue<Delivery> controls = new();
    /// <summary>
    /// Time of the last offer taken from each peer. It is used to ignore that peer's further offers
    /// for 30 seconds and to track at most 64 peers; Tick removes entries older than 120 seconds.
    /// </summary>
    private readonly Dictionary<long, float> lastOffer = new();
    internal Incoming Pending { get; private set; }
    internal Progress OutgoingProgress { get; private set; }
    internal Progress IncomingProgress { get; private set; }
    internal string Notice, Status = "";
    private Outgoing outgoing;
    private float nextPrune;

    private sealed class Outgoing
    {
        internal long Peer; internal byte[] Bytes; internal PresetMessage Offer; internal float Expires;
        internal int Next; internal bool Offered, Accepted;
        internal bool[] Sent;
    }

    internal PresetTransfer(string world, Func<FilterPreset, string> savePreset)
    {
        World = world; save = savePreset;
    }

    internal bool Busy => outgoing != null;
    /// <summary>
    /// True while a reply is queued, while the offer has not yet been handed out, or while the
    /// offer is accepted and untaken chunks remain.
    /// </summary>
    internal bool HasOutput => controls.Count > 0 || (outgoing != null &&
        (!outgoing.Offered || (outgoing.Accepted && outgoing.Next < outgoing.Offer.parts)));

    internal void Start(long peer, FilterPreset preset, float now, string playerName = "Player")
    {
        // Peer 0 is refused here, just as Receive ignores messages from peer 0.
        if (Busy || peer == 0L)
            throw new InvalidOperationException("Wait for the current preset offer to finish.");
        var bytes = PresetCodec.Encode(preset);
        outgoing = new Outgoing
        {
            Peer = peer, Bytes = bytes, Expires = now + 120f,
            Offer = new PresetMessage
            {
                world = World, kind = "offer", id = Guid.NewGuid().ToString("N"),
                name = preset.name.Trim(), bytes = bytes.Length,
                parts = (bytes.Length + PresetCodec.Chunk - 1) / PresetCodec.Chunk, hash = PresetCodec.Digest(bytes)
            }
        };
        // One flag per part, set by Sent, so that each part adds to the progress only once.
        outgoing.Sent = new bool[outgoing.Offer.parts];
        OutgoingProgress = new Progress { Name = preset.name.Trim(), Player = playerName, Total = bytes.Length, Phase = "Waiting for acceptance" };
        Status = "Waiting for the player to accept…";
    }

    private void Reply(long peer, string id, string kind)
    {
        if (controls.Count < 8) controls.Enqueue(new Delivery { Peer = peer, Message = new PresetMessage { world = World, id = id, kind = kind } });
    }

    internal void Decide(bool accept, float now)
    {
        // A decision is ignored when nothing is pending or when the pending offer was already
        // accepted.
        if (Pending == null || Pending.Accepted) return;
        if (accept)
        {
            Pending.Accepted = true;
            Pending.Chunks = new byte[Pending.Offer.parts][];
            // Acceptance restarts the 120-second window, so the data phase gets its own timeout
            // instead of whatever remained of the offer's.
            Pending.Expires = now + 120f;
            IncomingProgress = new Progress { Name = Pending.Offer.name, Player = Pending.Sender, Total = Pending.Offer.bytes, Phase = "Receiving preset" };
            Reply(Pending.Peer, Pending.Offer.id, "accept");
        }
        else
        {
            Reply(Pending.Peer, Pending.Offer.id, "decline");
            Pending = null;
        }
    }

    internal void Receive(long peer, string senderName, PresetMessage message, float now, bool blocked)
    {
        // Messages are ignored unless they use schema 1, belong to this world, come from a nonzero
        // peer and carry a 32-digit hex id in the "N" format.
        if (message == null || message.schema != 1 || message.world != World || peer == 0L || !Guid.TryParseExact(message.id, "N", out _)) return;
        if (message.kind == "offer")
        {
            // Offers are dropped silently, with no decline, in these cases: the recipient is
            // blocked, another offer is pending, or the name, size, part count or 64-digit hex
            // hash is inconsistent. parts must equal the ceiling of bytes over the chunk size.
            if (blocked || Pending != null || !PresetCodec.ValidName(message.name) || message.bytes <= 0 || message.bytes > PresetCodec.MaxPacked
                || message.parts != (message.bytes + PresetCodec.Chunk - 1) / PresetCodec.Chunk || message.hash == null || message.hash.Length != 64
                || message.hash.Any(c => !Uri.IsHexDigit(c))) return;
            // Rate limit: a peer whose offer was taken less than 30 seconds ago is ignored, and a
            // new peer is ignored once 64 peers are tracked.
            if (lastOffer.TryGetValue(peer, out float previous) && now - previous < 30f) return;
            if (lastOffer.Count >= 64 && !lastOffer.ContainsKey(peer)) return;
            lastOffer[peer] = now;
            Pending = new Incoming { Peer = peer, Sender = senderName, Offer = message, Expires = now + 120f };
            Notice = null;
        }
        else if (outgoing != null && peer == outgoing.Peer && message.id == outgoing.Offer.id)
        {
            // Only replies from the offered peer carrying the current offer id reach this branch.
            // Accept is honoured once and opens a fresh 120-second window for sending chunks.
            if (message.kind == "accept" && !outgoing.Accepted) { outgoing.Accepted = true; outgoing.Expires = now + 120f; Status = "Sending preset…"; OutgoingProgress.Phase = "Sending preset"; }
            else if (message.kind is "decline" or "saved" or "failed")
            {
                Status = message.kind == "saved" ? "Preset added to the player's list." : message.kind == "decline" ? "Preset offer declined." : "Preset could not be saved by the player.";
                OutgoingProgress.Finish(message.kind == "saved" ? "Preset saved by player" : message.kind == "decline" ? "Offer declined" : "Could not save preset", now, message.kind == "saved");
                // Any terminal reply ends the outgoing transfer, which lets Start be called again.
                outgoing = null;
            }
        }
        // This check is not chained to the branches above, so a chunk message passes through them
        // unchanged and is handled here.
        if (message.kind == "chunk" && !blocked && Pending != null && Pending.Accepted && Pending.Peer == peer && Pending.Offer.id == message.id)
        {
            // Out-of-range parts, over-long base64 text and repeated parts are ignored without
            // failing the transfer.
            if (message.part < 0 || message.part >= Pending.Chunks.Length || message.data == null || message.data.Length > 2000
                || Pending.Chunks[message.part] != null) return;
            try
            {
                var chunk = Convert.FromBase64String(message.data);
                // Every part but the last holds a full chunk. With 2500 bytes and a chunk size of
                // 1000, part 2 must decode to min(1000, 2500 - 2000) = 500 bytes.
                int expected = Math.Min(PresetCodec.Chunk, Pending.Offer.bytes - message.part * PresetCodec.Chunk);
                if (chunk.Length != expected) return;
                Pending.Chunks[message.part] = chunk; Pending.Count++;
                IncomingProgress.Bytes += chunk.Length;
                // Nothing is assembled or saved until every part has arrived.
                if (Pending.Count != Pending.Chunks.Length) return;
                var bytes = new byte[Pending.Offer.bytes];
                for (int i = 0; i < Pending.Chunks.Length; i++)
                    Array.Copy(Pending.Chunks[i], 0, bytes, i * PresetCodec.Chunk, Pending.Chunks[i].Length);
                // The hash is compared case-insensitively, so upper- and lowercase hex from the
                // sender both match.
                if (!string.Equals(PresetCodec.Digest(bytes), Pending.Offer.hash, StringComparison.OrdinalIgnoreCase))
                    throw new System.IO.InvalidDataException("Preset checksum mismatch.");
                var preset = PresetCodec.Decode(bytes);
                // The decoded preset must carry the same name that the recipient saw and accepted
                // in the offer.
                if (preset.name != Pending.Offer.name) throw new System.IO.InvalidDataException("Preset name changed.");
                var saved = save(preset);
                IncomingProgress.Finish("Preset added to your list", now, true);
                Reply(peer, message.id, "saved");
                // The notice shows the string returned by save, not the offered name.
                Notice = $"Preset “{saved}” added. Apply it from Presets when ready.";
                Pending = null;
            }
            catch (Exception e) when (e is System.IO.InvalidDataException or System.IO.IOException
                or ArgumentException or FormatException or Newtonsoft.Json.JsonException or UnauthorizedAccessException)
            {
                // Only the listed exception types turn into a failed reply; any other exception
                // propagates to the caller.
                Reply(peer, message.id, "failed"); Pending = null;
                Notice = "Could not save the shared preset. Existing presets were kept.";
                IncomingProgress.Finish("Could not save preset", now, false);
            }
        }
    }

    internal void Tick(float now, bool blocked, Func<long, bool> online)
    {
        // An incoming transfer is dropped when the recipient is blocked, when it is past its
        // deadline, or when the sender is offline, whether or not it was accepted.
        if (Pending != null && (blocked || now >= Pending.Expires || !online(Pending.Peer)))
        {
            // When blocked, incoming progress disappears at once; otherwise it shows the
            // interruption for the usual 8 seconds.
            if (Pending.Accepted) { if (blocked) IncomingProgress = null; else IncomingProgress.Finish("Transfer interrupted or timed out", now, false); }
            long peer = Pending.Peer; Pending = null;
            // Removes any queued accept for this peer, so acceptance of a cancelled offer is never
            // sent. Other replies keep their order.
            var remaining = controls.Where(c => c.Peer != peer || c.Message.kind != "accept").ToArray();
            controls.Clear(); foreach (var item in remaining) controls.Enqueue(item);
        }
        if (outgoing != null && (now >= outgoing.Expires || !online(outgoing.Peer)))
        {
            outgoing = null; Status = "Preset offer expired or the player disconnected.";
            OutgoingProgress.Finish("Player disconnected or offer expired", now, false);
        }
        // Progress is kept after a transfer ends only until its VisibleUntil time.
        if (OutgoingProgress != null && now >= OutgoingProgress.VisibleUntil) OutgoingProgress = null;
        if (IncomingProgress != null && now >= IncomingProgress.VisibleUntil) IncomingProgress = null;
        // Pruning runs at most every 5 seconds. With an empty map, nextPrune is left unchanged.
        if (lastOffer.Count > 0 && now >= nextPrune)
        {
            long[] stale = lastOffer.Where(p => now - p.Value >= 120f).Select(p => p.Key).ToArray();
            foreach (long key in stale) lastOffer.Remove(key);
            nextPrune = now + 5f;
        }
    }

    internal bool CanSend(Delivery item)
    {
        // Offers and chunks may go out only while they still belong to the current outgoing
        // transfer, so items taken before a cancel or a terminal reply are held back.
        if (item.Message.kind == "offer" || item.Message.kind == "chunk")
            return outgoing != null && outgoing.Peer == item.Peer && outgoing.Offer.id == item.Message.id;
        // An accept needs its matching accepted Pending to still exist. Decline, saved and failed
        // are always sendable, because Pending is already cleared when they are queued.
        return item.Message.kind != "accept" || (Pending != null && Pending.Accepted &&
            Pending.Peer == item.Peer && Pending.Offer.id == item.Message.id);
    }

    internal void Sent(Delivery item)
    {
        // Only the first report of each valid part of the current transfer counts. Stale, repeated
        // and non-chunk items are ignored.
        if (item?.Message.kind != "chunk" || outgoing == null || item.Peer != outgoing.Peer ||
            item.Message.id != outgoing.Offer.id || item.Message.part < 0 || item.Message.part >= outgoing.Sent.Length ||
            outgoing.Sent[item.Message.part]) return;
        outgoing.Sent[item.Message.part] = true;
        // Adds the part's real size, so the short last part brings Bytes exactly to Total.
        OutgoingProgress.Bytes += Math.Min(PresetCodec.Chunk, outgoing.Bytes.Length - item.Message.part * PresetCodec.Chunk);
        if (OutgoingProgress.Bytes == OutgoingProgress.Total) OutgoingProgress.Phase = "Waiting for save confirmation";
    }

    internal void SendingPaused(bool paused)
    {
        // Changes only the phase label, and only while chunks are still being sent after
        // acceptance.
        if (outgoing == null || !outgoing.Accepted || OutgoingProgress.Bytes == OutgoingProgress.Total) return;
        OutgoingProgress.Phase = paused ? "Waiting for connection" : "Sending preset";
    }

    internal Delivery Take()
    {
        // Queued replies go ahead of the offer and the chunks.
        if (controls.Count > 0) return controls.Dequeue();
        if (outgoing == null) return null;
        if (!outgoing.Offered)
        {
            // Offered is set before returning, so the offer is handed out once; after that,
            // HasOutput waits for acceptance.
            outgoing.Offered = true;
            return new Delivery { Peer = outgoing.Peer, Message = outgoing.Offer };
        }
        if (!outgoing.Accepted || outgoing.Next >= outgoing.Offer.parts) return null;
        // Chunks are taken in part order. Next advances even if the caller then finds the item
        // unsendable.
        int part = outgoing.Next++, size = Math.Min(PresetCodec.Chunk, outgoing.Bytes.Length - part * PresetCodec.Chunk);
        return new Delivery { Peer = outgoing.Peer, Message = new PresetMessage
        {
            world = World, id = outgoing.Offer.id, kind = "chunk", part = part,
            data = Convert.ToBase64String(outgoing.Bytes, part * PresetCodec.Chunk, size)
        } };
    }
}
