/*
 * Provides checks for filtering network messages and coordinating peers. These are a bounded
 * window of seen message ids, per-source cycle ordering, readiness and placement comparison, a
 * room-entry repair condition, and host envelope validation. Only the envelope check also records
 * state, through a ReceiptWindow.
 */
using System;
using System.Collections.Generic;
using ExitGames.Client.Photon;

namespace MilaLioSolo
{
    // Remembers the most recent message ids and rejects repeats.
    public sealed class ReceiptWindow
    {
        private readonly int capacity;
        private readonly HashSet<string> seen = new HashSet<string>();
        private readonly Queue<string> order = new Queue<string>();

        public ReceiptWindow(int capacity = 4096) { this.capacity = capacity; }

        public bool Take(string id)
        {
            // Null, empty and already-remembered ids are rejected. Once more than capacity ids are
            // held, the oldest are forgotten and would be accepted again.
            if (string.IsNullOrEmpty(id) || !seen.Add(id)) return false;
            order.Enqueue(id);
            while (order.Count > capacity) seen.Remove(order.Dequeue());
            return true;
        }

        public void Clear() { seen.Clear(); order.Clear(); }
    }

    // Accepts only strictly newer cycles per source.
    public sealed class CycleReceipts
    {
        private readonly Dictionary<string, long> latest = new Dictionary<string, long>();

        public bool Take(string source, long cycle)
        {
            if (string.IsNullOrEmpty(source) || cycle < 0L) return false;
            // An equal cycle counts as a repeat and is rejected.
            if (latest.TryGetValue(source, out long last) && cycle <= last) return false;
            latest[source] = cycle;
            return true;
        }

        public void Clear() => latest.Clear();
    }

    public static class PeerGate
    {
        public static bool Match(string expected, string received)
            => !string.IsNullOrEmpty(expected) && string.Equals(expected, received, StringComparison.Ordinal);

        /// <summary>
        /// Commits only when every peer both matches and is ready, a positive start time is set,
        /// and now has reached it; zero peers never commits.
        /// </summary>
        public static bool CanCommit(int peers, int matching, int ready, double start, double now)
            => peers > 0 && peers == matching && peers == ready && start > 0d && now >= start;

        /// <summary>
        /// Once committed, this stays true whatever the later counts are.
        /// </summary>
        public static bool StaysReady(bool committed, int peers, int matching, int ready, double start, double now)
            => committed || CanCommit(peers, matching, ready, start, now);

        public static bool SamePlacement(float[] a, float[] b)
        {
            // Both arrays must hold exactly 16 finite values, each within 0.01 of its partner.
            if (a == null || b == null || a.Length != 16 || b.Length != 16) return false;
            for (int i = 0; i < 16; i++)
                if (float.IsNaN(a[i]) || float.IsNaN(b[i]) || float.IsInfinity(a[i]) || float.IsInfinity(b[i]) ||
                    Math.Abs(a[i] - b[i]) > 0.01f) return false;
            return true;
        }
    }

    public static class RoomEntryRepair
    {
        public static bool Needed(bool offline, bool joined, bool master, bool hostState, bool inRoomState)
            => !offline & joined & master & hostState && !inRoomState;
    }

    // Host envelopes: tag, epoch, kind, unique id and a bounded argument list.
    public static class EnvelopeGate
    {
        /// <summary>
        /// receipts.Take runs last, so an id is recorded only after the sender, tag, epoch, kind,
        /// id length and argument count all pass.
        /// </summary>
        public static bool Accept(object[] p, int sender, int master, string epoch, ReceiptWindow receipts)
            => sender == master && p != null && p.Length == 5 && p[0] as string == "MivanixMP1"
               && p[1] as string == epoch && !string.IsNullOrEmpty(epoch)
               && p[2] is string kind && kind.Length < 40
               && p[3] is string id && id.Length < 100
               && p[4] is object[] args && args.Length <= 32
               && receipts.Take(id);
    }
}
