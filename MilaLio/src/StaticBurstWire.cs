/*
 * Packs and validates the object arrays exchanged for burst acknowledgements and for an owner's
 * list of receipts, and keeps a bounded record of accepted acknowledgements. Both formats begin
 * with the same magic string, followed by protocol and epoch, and both must equal the reader's own
 * values. Messages from another protocol or epoch are therefore dropped. Readers return false or
 * null on any mismatch and never hand back partial results.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using Photon.Pun;
using UnityEngine;
using UnityEngine.UI;
using Object = UnityEngine.Object;

namespace MilaLio {
    public static class StaticBurstWire {
        public const string Magic = "TF_StaticAck3";

        /// <summary>
        /// Eight slots: magic, protocol, epoch, view, actor, then the receipt's token, consumed
        /// charge and launched flag. ReadAck expects exactly this order and these types.
        /// </summary>
        public static object[] Ack(string protocol, string epoch, int view, int actor, StaticBurstReceipt receipt) =>
            new object[] { Magic, protocol, epoch, view, actor, receipt.token, receipt.consumed, receipt.launched };

        public static bool ReadAck(object value, string protocol, string epoch, int sender,
            out int view, out int actor, out StaticBurstReceipt receipt) {
            view = actor = 0;
            receipt = null;
            // Rejects any of the following: a wrong element type, an empty epoch, a non-positive
            // view or actor, an actor other than the sender, a token that is not a 32-hex-digit
            // Guid in "N" form, or a charge failing StaticBurstRules.Charge.
            if (value is not object[] array || array.Length != 8
                || array[0] as string != Magic || array[1] as string != protocol || array[2] as string != epoch
                || string.IsNullOrEmpty(epoch) || array[3] is not int v || v <= 0 || array[4] is not int a || a <= 0 || a != sender
                || array[5] is not string t || !Guid.TryParseExact(t, "N", out _)
                || array[6] is not float c || !StaticBurstRules.Charge(c) || array[7] is not bool l) {
                return false;
            }
            view = v;
            actor = a;
            receipt = new StaticBurstReceipt { token = t, consumed = c, launched = l };
            return true;
        }

        /// <summary>
        /// Receipts are split into three parallel arrays of tokens, charges and flags, and
        /// ReadOwner rebuilds them by index.
        /// </summary>
        public static object[] Owner(StaticBurstOwnerState s) => new object[] {
            Magic, s.protocol, s.epoch, s.view, s.actor,
            s.receipts.Select(r => r.token).ToArray(),
            s.receipts.Select(r => r.consumed).ToArray(),
            s.receipts.Select(r => r.launched).ToArray(),
        };

        public static StaticBurstOwnerState ReadOwner(object value, string protocol, string epoch, int view, int actor) {
            // View and actor must equal the expected ones. At most 64 receipts are accepted, and
            // all three arrays must have the same length.
            if (value is not object[] array || array.Length != 8 || array[0] as string != Magic
                || array[1] as string != protocol || array[2] as string != epoch
                || string.IsNullOrEmpty(epoch) || array[3] is not int v || v != view || array[4] is not int a || a != actor
                || array[5] is not string[] tokens || array[6] is not float[] charges || array[7] is not bool[] launches
                || tokens.Length > 64 || tokens.Length != charges.Length || tokens.Length != launches.Length) {
                return null;
            }
            HashSet<string> seen = new();
            StaticBurstReceipt[] receipts = new StaticBurstReceipt[tokens.Length];
            for (var i = 0; i < receipts.Length; i++) {
                // A single duplicate token or bad entry invalidates the whole state, not just that
                // entry.
                if (!Guid.TryParseExact(tokens[i], "N", out _) || !seen.Add(tokens[i])
                    || !StaticBurstRules.Charge(charges[i])) {
                    return null;
                }
                receipts[i] = new StaticBurstReceipt {
                    token = tokens[i], consumed = charges[i], launched = launches[i]
                };
            }
            return new StaticBurstOwnerState {
                protocol = protocol, epoch = epoch, view = view, actor = actor, receipts = receipts
            };
        }
    }

    public sealed class StaticBurstAcknowledgements {
        readonly Dictionary<string, StaticBurstReceipt> records = new();
        /// <summary>
        /// Keys combine actor, view and token, so the same token from different actors or views is
        /// stored separately.
        /// </summary>
        static string Key(int view, int actor, string token) => actor + ":" + view + ":" + token;
        public void Clear() => records.Clear();

        /// <summary>
        /// Returns false for a null receipt or an out-of-range charge. It also returns false when
        /// an existing key arrives with a consumed charge differing by more than 1e-6. A matching
        /// repeat only ORs in launched, so a launched receipt stays launched. New entries are
        /// stored as copies.
        /// </summary>
        public bool Add(int view, int actor, StaticBurstReceipt value) {
            if (value == null || !StaticBurstRules.Charge(value.consumed)) {
                return false;
            }
            string key = Key(view, actor, value.token);
            if (records.TryGetValue(key, out StaticBurstReceipt found)) {
                if (Math.Abs(found.consumed - value.consumed) > 1e-6f) {
                    return false;
                }
                found.launched |= value.launched;
                return true;
            }
            // Once 128 entries are held, the dictionary's first enumerated key is evicted before
            // inserting.
            if (records.Count >= 128) {
                records.Remove(records.Keys.First());
            }
            records[key] = new StaticBurstReceipt {
                token = value.token, consumed = value.consumed, launched = value.launched
            };
            return true;
        }

        public StaticBurstReceipt Find(int view, int actor, string token) =>
            records.TryGetValue(Key(view, actor, token), out StaticBurstReceipt found) ? found : null;
    }
}
