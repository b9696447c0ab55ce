/*
 * Exchanges filter presets with other players over one routed RPC method, plus a probe-and-reply
 * handshake that tells which players answer and which accept offers. Tick runs the whole flow.
 * When the feature is disabled, or the RPC instance or world changes, it resets state. Otherwise
 * it prunes departed peers and routes one queued incoming message to the handshake or to the
 * preset transfer. It then sends at most one outgoing message. Sends are at least a quarter second
 * apart and are held back while any socket is congested or the byte budget refuses. PresetInbox
 * bounds incoming JSON, and PresetCodec turns a preset into gzip-compressed flag data and back,
 * checking it both ways.
 */
using System;
using System.IO;
using System.Text;

namespace MapTracker
{
  internal sealed class PresetSharing
  {
    private readonly Plugin host;
    private readonly PresetInbox inbox = new PresetInbox();
    /// <summary>
    /// Outgoing probe state per peer user id; each new probe replaces the peer's entry with a fresh
    /// object.
    /// </summary>
    private readonly System.Collections.Generic.Dictionary<long, Capability> capabilities = new System.Collections.Generic.Dictionary<long, Capability>();
    /// <summary>
    /// When this client last answered a probe from each peer, used to answer a given peer at most
    /// once per ProbeInterval.
    /// </summary>
    private readonly System.Collections.Generic.Dictionary<long, float> probeReplies = new System.Collections.Generic.Dictionary<long, float>();
    private readonly System.Collections.Generic.List<long> disconnected = new System.Collections.Generic.List<long>();
    /// <summary>
    /// Probes to send and replies to send; the code that fills each queue stops adding at 64
    /// entries.
    /// </summary>
    private readonly System.Collections.Generic.Queue<PresetTransfer.Delivery> capabilityOutbox = new System.Collections.Generic.Queue<PresetTransfer.Delivery>();
    private readonly System.Collections.Generic.Queue<PresetTransfer.Delivery> capabilityReplies = new System.Collections.Generic.Queue<PresetTransfer.Delivery>();
    private readonly FilterPresetStore store = new FilterPresetStore(Path.Combine(BepInEx.Paths.ConfigPath, "MapTracker", "presets.json"));
    private ZRoutedRpc rpc;
    private PresetTransfer transfer;
    private SharingBudget budget = new SharingBudget(2048, 4224);
    /// <summary>
    /// The message chosen for sending and its JSON; both persist across ticks while the budget
    /// holds them back, so the same message is retried instead of a new one being taken.
    /// </summary>
    private PresetTransfer.Delivery waiting;
    private string waitingJson;
    private float nextSend;
    private float nextPresenceCheck;
    private const float ProbeTimeout = 5;
    private const float ProbeInterval = 30;
    private const string Method = "MapTracker.Presets.v1";

    public PresetTransfer Transfer { get { return transfer; } }

    public PresetSharing(Plugin plugin) { host = plugin; }

    /// <summary>
    /// Skips entries with no character, id 0, the local id and duplicates, then sorts
    /// case-insensitively by cleaned name; the list is empty when there is no network or local
    /// player.
    /// </summary>
    public static System.Collections.Generic.List<Recipient> Players()
    {
      var list = new System.Collections.Generic.List<Recipient>();
      if (ZNet.instance == null || Player.m_localPlayer == null) return list;
      foreach (var info in ZNet.instance.GetPlayerList())
      {
        var id = info.m_characterID.UserID;
        if (info.m_characterID.IsNone() || id == 0 || id == ZNet.GetUID()) continue;
        if (list.Exists(p => p.Id == id)) continue;
        list.Add(new Recipient { Id = id, Name = Caption(info.m_name) });
      }
      list.Sort((a, b) => StringComparer.OrdinalIgnoreCase.Compare(a.Name, b.Name));
      return list;
    }

    public System.Collections.Generic.List<Recipient> Recipients()
    {
      var players = Players();
      foreach (var player in players) player.State = CapabilityState(player.Id);
      return players;
    }

    /// <summary>
    /// A reply decides the state from feature bit 2, which is set when the peer accepts offers.
    /// With no reply, a probe sent at least ProbeTimeout ago means Unavailable, so a probe sent at
    /// 10.0 reads Unavailable from 15.0 on. Before that timeout, a probe that replaced a confirmed
    /// answer keeps the old features.
    /// </summary>
    private Availability CapabilityState(long peer)
    {
      Capability known;
      if (!capabilities.TryGetValue(peer, out known)) return Availability.Checking;
      if (known.Replied) return (known.Features & 2) == 0 ? Availability.NotAccepting : Availability.Ready;
      if (known.SentAt >= 0 && UnityEngine.Time.realtimeSinceStartup - known.SentAt >= ProbeTimeout) return Availability.Unavailable;
      if (!known.PreviouslyConfirmed) return Availability.Checking;
      // Keep the last verified answer during a transient reconnect probe.
      return (known.Features & 2) == 0 ? Availability.NotAccepting : Availability.Ready;
    }

    /// <summary>
    /// Probes each listed player that has no entry, or, when refreshKnown is set, whose NextCheck
    /// has passed. A new probe carries over the earlier features and whether they were confirmed.
    /// Its NextCheck is infinite until it is sent, so it is not queued again meanwhile. New peers
    /// stop being added at 64 tracked entries, and the pass ends once 64 probes are queued.
    /// </summary>
    public void CheckRecipients(bool refreshKnown = false)
    {
      if (transfer == null || !host.Enabled.Value) return;
      float now = UnityEngine.Time.realtimeSinceStartup;
      var players = Players();
      // A returning recipient is a fresh instance; drop capabilities of
      // players who are no longer listed.
      foreach (long peer in new System.Collections.Generic.List<long>(capabilities.Keys))
        if (!players.Exists(p => p.Id == peer)) capabilities.Remove(peer);
      // Reply timestamps are dropped for players who left, or who were answered 60 or more seconds
      // ago.
      foreach (long peer in new System.Collections.Generic.List<long>(probeReplies.Keys))
        if (Name(peer) == null || now - probeReplies[peer] >= 60) probeReplies.Remove(peer);
      foreach (var player in players)
      {
        Capability existing;
        if (capabilities.TryGetValue(player.Id, out existing) && (!refreshKnown || now < existing.NextCheck)) continue;
        if (capabilities.Count >= 64 && existing == null) break;
        if (capabilityOutbox.Count >= 64) return;
        var probe = new Capability { Id = Guid.NewGuid().ToString("N"), NextCheck = float.PositiveInfinity, PreviouslyConfirmed = existing?.Replied == true, Features = existing?.Features ?? 0 };
        capabilities[player.Id] = probe;
        capabilityOutbox.Enqueue(new PresetTransfer.Delivery { Peer = player.Id, Message = new PresetMessage { world = transfer.World, kind = "probe", id = probe.Id } });
      }
    }

    /// <summary>
    /// Returns false only for messages that are neither probe nor capability, so Tick passes those
    /// on to the transfer. A handshake message with the wrong schema, world or id format is
    /// consumed and ignored.
    /// </summary>
    private bool ReceiveCapability(long peer, PresetMessage message, float now)
    {
      if (message?.kind != "probe" && message?.kind != "capability") return false;
      if (message.schema != 1 || message.world != transfer.World || !Guid.TryParseExact(message.id, "N", out _)) return true;
      if (message.kind == "probe")
      {
        // Bound this passive receiver state.
        if (probeReplies.Count >= 64)
          foreach (long id in new System.Collections.Generic.List<long>(probeReplies.Keys))
            if (now - probeReplies[id] >= 60) probeReplies.Remove(id);
        // A second probe from the same peer 10 seconds after a reply gets no answer.
        if (probeReplies.TryGetValue(peer, out float repliedAt) && now - repliedAt < ProbeInterval) return true;
        // Replies are dropped once 64 are queued, or once 64 peers are tracked and this peer is
        // new.
        if (capabilityReplies.Count >= 64 || (probeReplies.Count >= 64 && !probeReplies.ContainsKey(peer))) return true;
        probeReplies[peer] = now;
        // The reply echoes the probe id and advertises features 3, or 1 while this player blocks
        // offers.
        capabilityReplies.Enqueue(new PresetTransfer.Delivery
        {
          Peer = peer,
          Message = new PresetMessage { world = transfer.World, kind = "capability", id = message.id, features = host.BlockPresetOffers.Value ? 1 : 3 }
        });
      }
      else
      {
        Capability known;
        // A reply only counts if it matches the current probe id, arrives within ProbeTimeout of
        // the send and carries features 1 or 3; otherwise the probe times out.
        if (capabilities.TryGetValue(peer, out known) && known.Id == message.id && known.SentAt >= 0 && now - known.SentAt < ProbeTimeout
            && (message.features == 1 || message.features == 3))
        { known.Replied = true; known.Features = message.features; known.NextCheck = now + ProbeInterval; }
      }
      return true;
    }

    /// <summary>
    /// A queued probe goes out only if it is still the peer's current probe and has not been sent
    /// yet, so a newer probe makes older queued ones stale. This check passes every reply.
    /// </summary>
    private bool CapabilityCanSend(PresetTransfer.Delivery item)
    {
      if (item.Message.kind == "probe") { Capability known; return capabilities.TryGetValue(item.Peer, out known) && known.Id == item.Message.id && known.SentAt < 0; }
      return item.Message.kind == "capability";
    }

    private sealed class Capability
    {
      public string Id;
      /// <summary>
      /// Stays -1 until the probe goes out; CapabilityState and CapabilityCanSend read -1 as not
      /// yet sent.
      /// </summary>
      public float SentAt = -1;
      public float NextCheck;
      public bool Replied;
      public bool PreviouslyConfirmed;
      public int Features;
    }

    internal enum Availability { Checking, Ready, Unavailable, NotAccepting }

    internal sealed class Recipient
    {
      public long Id;
      public string Name;
      public Availability State;
      public bool CanShare { get { return State == Availability.Ready; } }
      public string Hint
      {
        get
        {
          return State == Availability.Ready ? "Share this preset with the player."
            : State == Availability.Checking ? "Checking whether MapTracker is installed…"
            : State == Availability.NotAccepting ? "This player has blocked incoming preset offers."
            : "MapTracker is not installed, is disabled, or does not support preset sharing.";
        }
      }
    }

    /// <summary>
    /// Removes control characters and stops at 80 characters; blank names become "Player".
    /// </summary>
    private static string Caption(string text)
    {
      if (string.IsNullOrWhiteSpace(text)) return "Player";
      var caption = new StringBuilder();
      foreach (char c in text)
      {
        if (!char.IsControl(c)) caption.Append(c);
        if (caption.Length == 80) break;
      }
      return caption.ToString();
    }

    /// <summary>
    /// Returns null for id 0, the local player and anyone not listed, so callers also use it as a
    /// presence check.
    /// </summary>
    private static string Name(long id)
    {
      if (ZNet.instance == null || id == 0 || id == ZNet.GetUID()) return null;
      foreach (var info in ZNet.instance.GetPlayerList())
        if (!info.m_characterID.IsNone() && info.m_characterID.UserID == id) return Caption(info.m_name);
      return null;
    }

    private static bool Online(long id)
    {
      if (ZNet.instance == null || id == 0 || id == ZNet.GetUID()) return false;
      foreach (var info in ZNet.instance.GetPlayerList())
        if (!info.m_characterID.IsNone() && info.m_characterID.UserID == id) return true;
      return false;
    }

    /// <summary>
    /// Runs at most every half second and drops handshake entries of peers who went offline;
    /// removal goes through the disconnected list because the dictionaries cannot change during
    /// enumeration.
    /// </summary>
    private void CheckPresence(float now)
    {
      if (now < nextPresenceCheck) return;
      nextPresenceCheck = now + 0.5f;
      foreach (var pair in capabilities) if (!Online(pair.Key)) disconnected.Add(pair.Key);
      foreach (var id in disconnected) capabilities.Remove(id);
      disconnected.Clear();
      foreach (var pair in probeReplies) if (!Online(pair.Key)) disconnected.Add(pair.Key);
      foreach (var id in disconnected) probeReplies.Remove(id);
      disconnected.Clear();
    }

    /// <summary>
    /// Only starts a transfer to a listed peer whose handshake reports Ready.
    /// </summary>
    public bool Send(long peer, FilterPreset preset)
    {
      if (transfer == null || !host.Enabled.Value || Name(peer) == null || CapabilityState(peer) != Availability.Ready) return false;
      transfer.Start(peer, preset, UnityEngine.Time.realtimeSinceStartup, Name(peer));
      return true;
    }

    /// <summary>
    /// The RPC handler only queues the raw JSON; parsing and handling happen later in Tick.
    /// </summary>
    private void Receive(long sender, string json)
    {
      if (transfer == null || !host.Enabled.Value || Name(sender) == null) return;
      inbox.Enqueue(sender, json);
    }

    public void Decide(bool accept)
    {
      // While offers are blocked an accept is ignored, but a decline still passes through.
      if (host.BlockPresetOffers.Value && accept) return;
      transfer?.Decide(accept, UnityEngine.Time.realtimeSinceStartup);
    }

    public void Tick()
    {
      bool active = host.Enabled.Value && Player.m_localPlayer != null && ZNet.instance != null && ZRoutedRpc.instance != null;
      if (!active)
      {
        if (transfer != null) Reset();
        return;
      }
      string world = ZNet.instance.GetWorldUID().ToString();
      // A new RPC instance or a different world makes all pending state invalid. The handler is
      // registered again only when the RPC instance itself changed. The new transfer imports
      // received presets into the store and refreshes the window.
      if (!ReferenceEquals(rpc, ZRoutedRpc.instance) || transfer == null || transfer.World != world)
      {
        Reset();
        if (!ReferenceEquals(rpc, ZRoutedRpc.instance)) { rpc = ZRoutedRpc.instance; rpc.Register<string>(Method, Receive); }
        transfer = new PresetTransfer(world, preset =>
        {
          string name = store.Import(preset);
          host.Window.Refresh();
          return name;
        });
      }
      float now = UnityEngine.Time.realtimeSinceStartup;
      CheckPresence(now);
      transfer.Tick(now, host.BlockPresetOffers.Value, Online);
      // At most one incoming message is handled per tick, only while the sender is still listed;
      // JSON that fails to parse is dropped.
      var received = inbox.Take();
      if (received != null && Name(received.Peer) != null)
      {
        try
        {
          var message = DataJson.Read<PresetMessage>(received.Json);
          if (!ReceiveCapability(received.Peer, message, now)) transfer.Receive(received.Peer, Name(received.Peer), message, now, host.BlockPresetOffers.Value);
        }
        catch (Newtonsoft.Json.JsonException) { }
      }
      if (waiting == null && !transfer.HasOutput && capabilityOutbox.Count == 0 && capabilityReplies.Count == 0) return;
      // The transfer is told whether sending is paused, and nothing goes out while paused or
      // before nextSend.
      bool paused = Congested();
      transfer.SendingPaused(paused);
      if (now < nextSend || paused) return;
      if (waiting == null)
      {
        // Replies to others' probes go first, then transfer output, and this client's own probes
        // last.
        waiting = capabilityReplies.Count > 0 ? capabilityReplies.Dequeue() : transfer.Take();
        if (waiting == null && capabilityOutbox.Count > 0) waiting = capabilityOutbox.Dequeue();
        waitingJson = waiting == null ? null : DataJson.Write(waiting.Message, false);
      }
      if (waiting == null) return;
      bool control = waiting.Message.kind == "probe" || waiting.Message.kind == "capability";
      // A message to a peer who left, or one no longer valid for the handshake or the transfer, is
      // discarded instead of retried.
      if (Name(waiting.Peer) == null || (control ? !CapabilityCanSend(waiting) : !transfer.CanSend(waiting)))
      {
        waiting = null; waitingJson = null;
        return;
      }
      // The size is the JSON's UTF-8 bytes plus the fixed envelope. A message larger than one
      // packet is dropped, while one the budget cannot afford yet stays waiting.
      int bytes = Encoding.UTF8.GetByteCount(waitingJson) + SharingBudget.EnvelopeBytes;
      if (bytes > SharingBudget.PacketBytes) { waiting = null; waitingJson = null; return; }
      if (!budget.Allows(bytes, now)) return;
      rpc.InvokeRoutedRPC(waiting.Peer, Method, waitingJson);
      // Marking the probe as sent starts its timeout and sets when it may be refreshed.
      if (waiting.Message.kind == "probe")
      { var known = capabilities[waiting.Peer]; known.SentAt = now; known.NextCheck = now + ProbeInterval; }
      transfer.Sent(waiting);
      budget.Spend(bytes);
      nextSend = now + 0.25f;
      waiting = null; waitingJson = null;
    }

    /// <summary>
    /// Checks every ready peer socket, not only the target, against SocketQueueBytes.
    /// </summary>
    private static bool Congested()
    {
      foreach (var peer in ZNet.instance.GetPeers())
        if (peer.IsReady() && peer.m_socket != null && peer.m_socket.GetSendQueueSize() >= SharingBudget.SocketQueueBytes) return true;
      return false;
    }

    /// <summary>
    /// Clears all messages, handshake results and timers, and starts a fresh byte budget; the RPC
    /// registration is kept.
    /// </summary>
    public void Reset()
    {
      transfer = null; inbox.Clear(); waiting = null; waitingJson = null; nextSend = nextPresenceCheck = 0;
      disconnected.Clear();
      capabilities.Clear();
      probeReplies.Clear();
      capabilityOutbox.Clear();
      capabilityReplies.Clear();
      budget = new SharingBudget(2048, 4224);
    }
  }

  /// <summary>
  /// Holds at most 64 messages, each up to 4096 characters and 4096 UTF-8 bytes, and 131072 bytes
  /// in total. Enqueue refuses anything beyond these limits and returns false, and Take lowers the
  /// running byte count.
  /// </summary>
  internal sealed class PresetInbox
  {
    private readonly System.Collections.Generic.Queue<Item> messages = new System.Collections.Generic.Queue<Item>();
    private int bytes;

    public bool Enqueue(long peer, string json)
    {
      if (string.IsNullOrEmpty(json) || json.Length > 4096 || messages.Count >= 64) return false;
      int size = Encoding.UTF8.GetByteCount(json);
      if (size > 4096 || bytes + size > 131072) return false;
      messages.Enqueue(new Item { Peer = peer, Json = json, Bytes = size });
      bytes += size;
      return true;
    }

    public Item Take()
    {
      if (messages.Count == 0) return null;
      var item = messages.Dequeue();
      bytes -= item.Bytes;
      return item;
    }

    public void Clear() { messages.Clear(); bytes = 0; }

    internal sealed class Item
    {
      public long Peer;
      public string Json;
      public int Bytes;
    }
  }

  internal sealed class PresetMessage
  {
    public int schema = 1;
    public int bytes;
    public int parts;
    public int part;
    public int features;
    public string world;
    public string id;
    public string kind;
    public string name;
    public string hash;
    public string data;
  }

  internal static class PresetCodec
  {
    internal const int MaxRaw = 512 * 1024;
    internal const int MaxPacked = 64 * 1024;
    internal const int Chunk = 1500;
    internal const int MaxTypes = 8192;

    public static bool ValidName(string text)
    {
      return !string.IsNullOrWhiteSpace(text) && text.Length <= 80 && System.Linq.Enumerable.All(text, c => !char.IsControl(c));
    }

    /// <summary>
    /// Lowercase hex SHA-256 of the bytes, 64 characters long.
    /// </summary>
    public static string Digest(byte[] bytes)
    {
      using (var sha = System.Security.Cryptography.SHA256.Create())
        return BitConverter.ToString(sha.ComputeHash(bytes)).Replace("-", "").ToLowerInvariant();
    }

    public static byte[] Encode(FilterPreset preset)
    {
      if (preset == null || !ValidName(preset.name) || preset.types == null
          || preset.types.Count > MaxTypes || System.Linq.Enumerable.Any(preset.types,
            p => string.IsNullOrWhiteSpace(p.Key) || p.Key.Length > 256 || p.Value == null || System.Linq.Enumerable.Any(p.Key, char.IsControl)))
        throw new System.IO.InvalidDataException("This preset cannot be shared.");
      // Each type becomes a 4-bit flag set: 1 selected, 2 keep, 4 notify has a value, 8 notify is
      // true. Selected with notify false gives 1|4 = 5, and a null notify sets neither 4 nor 8.
      var snapshot = new Snapshot
      {
        name = preset.name.Trim(),
        types = System.Linq.Enumerable.ToDictionary(preset.types,
          p => p.Key,
          p => (p.Value.selected ? 1 : 0) | (p.Value.keep ? 2 : 0) | (p.Value.notify != null ? 4 : 0) | (p.Value.notify == true ? 8 : 0))
      };
      byte[] raw = Encoding.UTF8.GetBytes(DataJson.Write(snapshot, false));
      if (raw.Length > MaxRaw) throw new System.IO.InvalidDataException("Preset is too large to share.");
      using (var stream = new MemoryStream())
      {
        // Disposing the gzip stream flushes the compressed output before the length is read, and
        // leaveOpen keeps the MemoryStream usable.
        using (var gzip = new System.IO.Compression.GZipStream(stream, System.IO.Compression.CompressionMode.Compress, true))
          gzip.Write(raw, 0, raw.Length);
        if (stream.Length > MaxPacked) throw new System.IO.InvalidDataException("Preset is too large to share.");
        return stream.ToArray();
      }
    }

    public static FilterPreset Decode(byte[] packed)
    {
      if (packed == null || packed.Length == 0 || packed.Length > MaxPacked) throw new System.IO.InvalidDataException("Invalid preset size.");
      using (var source = new MemoryStream(packed))
      using (var gzip = new System.IO.Compression.GZipStream(source, System.IO.Compression.CompressionMode.Decompress))
      using (var output = new MemoryStream())
      {
        var buffer = new byte[4096];
        int read;
        // Size is checked before each write, so data that expands past MaxRaw fails before it is
        // fully decompressed.
        while ((read = gzip.Read(buffer, 0, buffer.Length)) != 0)
        {
          if (output.Length + read > MaxRaw) throw new System.IO.InvalidDataException("Preset expands beyond its limit.");
          output.Write(buffer, 0, read);
        }
        // Strict UTF-8 decoding throws on invalid bytes.
        var snapshot = DataJson.Read<Snapshot>(new UTF8Encoding(false, true).GetString(output.ToArray()));
        // Rejects values outside 0 to 15, and 8 without 4, which would mean notify true with no
        // notify value; these are the combinations Encode never produces.
        if (snapshot == null || !ValidName(snapshot.name) || snapshot.types == null || snapshot.types.Count > MaxTypes
            || System.Linq.Enumerable.Any(snapshot.types, p => string.IsNullOrWhiteSpace(p.Key) || p.Key.Length > 256 || System.Linq.Enumerable.Any(p.Key, char.IsControl)
            || p.Value < 0 || p.Value > 0x0f || ((p.Value & 8) != 0 && (p.Value & 4) == 0)))
          throw new System.IO.InvalidDataException("Invalid preset contents.");
        return new FilterPreset
        {
          name = snapshot.name.Trim(),
          types = System.Linq.Enumerable.ToDictionary(snapshot.types,
            p => p.Key,
            p => new FilterPresetType { selected = (p.Value & 1) != 0, keep = (p.Value & 2) != 0, notify = (p.Value & 4) != 0 ? (bool?)((p.Value & 8) != 0) : null })
        };
      }
    }

    private sealed class Snapshot
    {
      public string name;
      public System.Collections.Generic.Dictionary<string, int> types;
    }
  }
}
