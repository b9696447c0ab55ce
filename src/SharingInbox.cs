/*
 * Holds received sharing JSON until the main thread processes it. Each peer may have only one
 * packet waiting, and the whole queue is capped at 32 items and 65536 UTF-8 bytes. Take returns
 * items in arrival order and frees that peer's slot and its share of the byte budget.
 */
using System.Collections.Generic;
using System.Text;

namespace MapTracker
{
    // Main-thread RPC receipt that gives one sender at most one queued packet.
    internal sealed class SharingInbox
    {
        private readonly Queue<Item> messages = new Queue<Item>();
        private readonly HashSet<long> queuedPeers = new HashSet<long>();
        private int bytes;

        internal bool Enqueue(long peer, string json)
        {
            // UTF-8 uses at least one byte per UTF-16 char, so a string longer than PacketBytes
            // chars is rejected without counting its bytes.
            if (string.IsNullOrEmpty(json) || json.Length > SharingBudget.PacketBytes || queuedPeers.Contains(peer)) return false;
            int size = Encoding.UTF8.GetByteCount(json);
            // A rejected packet is simply not queued; the only signal to the caller is the false
            // result.
            if (size > SharingBudget.PacketBytes || bytes + size > 65536 || messages.Count >= 32) return false;
            messages.Enqueue(new Item { Peer = peer, Json = json, Bytes = size });
            queuedPeers.Add(peer);
            bytes += size;
            return true;
        }

        /// <summary>
        /// Returns null when nothing is queued.
        /// </summary>
        internal Item Take()
        {
            if (messages.Count == 0) return null;
            Item item = messages.Dequeue();
            queuedPeers.Remove(item.Peer);
            bytes -= item.Bytes;
            return item;
        }

        internal void Clear()
        {
            messages.Clear();
            queuedPeers.Clear();
            bytes = 0;
        }

        internal sealed class Item
        {
            internal long Peer;
            internal string Json;
            internal int Bytes;
        }
    }
}
