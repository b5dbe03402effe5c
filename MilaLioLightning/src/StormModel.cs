/*
 * Keeps a shared storm state of per-tree charges, outstanding grants and transfer bursts, and
 * changes it only through static methods. Charge leaves a tree as a Grant through Reserve, or
 * through FireTransfer once AdvanceTransfer has run the tree's countdown down. It comes back
 * through Resolve, which refunds the unused part, or goes to abandonedCharge through Abandon.
 * Strike and Resolve keep each tree's charge plus its pending grants at or below the cap, and
 * Validate checks that bound along with array lengths, ranges and serials. GrantReceipts remembers
 * the used amount per grant seq within one epoch.
 */
using System;
using System.Linq;
using System.Collections.Generic;
namespace MilaLioLightning {
[Serializable] public sealed class Grant { public int seq, actor, view, tree; public float amount, targetX, targetY, targetZ; public bool burst; public double expires; }
[Serializable] public sealed class TransferStrike { public int seq, tree, actor, view; public float amount, sx, sy, sz, tx, ty, tz; public double at; }
[Serializable] public sealed class SharedState { public string epoch, protocol, catalog; public int owner, snapshotSerial, serial, grantSerial, lastActor, warningActor; public double snapshotAt, nextStrikeAt, warningAt, lastStrikeAt; public int lastTree = -1, warningTree = -1; public bool automatic = true; public float abandonedCharge; public float[] charges, transferRemaining; public bool[] transferOccupied; public Grant[] grants = new Grant[0]; public TransferStrike[] bursts = new TransferStrike[0]; }
[Serializable] public sealed class Ack { public string epoch; public int seq; public float used; }
/// <summary>
/// Scope clears every record when the epoch changes, so a seq recorded under an old epoch is never
/// read back under a new one.
/// </summary>
public sealed class GrantReceipts { string epoch; readonly Dictionary<int, float> used = new Dictionary<int, float>(); void Scope(string current) { if (epoch != current) { epoch = current; used.Clear(); } } public bool TryRead(string current, int seq, out float value) { Scope(current); return used.TryGetValue(seq, out value); } public void Record(string current, int seq, float value) { Scope(current); used[seq] = value; } }
public static class StormModel {
 /// <summary>
 /// The Fisher–Yates shuffle uses a seeded Random, so the same count and seed always light the same
 /// trees. The lit count rounds half up: count 10 and fraction 0.25 give floor(3.0) = 3 trees at
 /// amount, with the rest left at zero.
 /// </summary>
 public static float[] InitialCharges(int count, int seed, float fraction, float amount) { if (count < 0 || !Finite(fraction) || fraction < 0 || fraction > 1 || !Finite(amount) || amount < 0) throw new ArgumentOutOfRangeException(); var q = new float[count]; var order = Enumerable.Range(0, count).ToArray(); var random = new Random(seed ^ 0x54F10A); for (int i = count - 1; i > 0; --i) { int j = random.Next(i + 1), t = order[i]; order[i] = order[j]; order[j] = t; } int lit = (int)Math.Floor((double)count * fraction + 0.5); for (int i = 0; i < lit; ++i) q[order[i]] = amount; return q; }
 public static bool Finite(double n) { return !double.IsNaN(n) && !double.IsInfinity(n); }
 /// <summary>
 /// The random value is clamped to [0,1] first; now 100, min 5, max 15 and random 0.5 give 110.
 /// </summary>
 public static double Next(double now, double random, double min, double max) { return now + min + Math.Max(0, Math.Min(1, random)) * (max - min); }
 /// <summary>
 /// The ceiling is cap minus the grants still pending on this tree, floored at zero, and the return
 /// value is the actual change. For example, cap 10, pending 4, before 5 and amount 3 give min(6,
 /// 8) = 6, so the method returns 1. The change is negative if the charge was already above the
 /// ceiling.
 /// </summary>
 public static float Strike(SharedState s, int tree, float amount, float cap) { float before = s.charges[tree], pending = s.grants.Where(g => g.tree == tree).Sum(g => g.amount); s.charges[tree] = Math.Min(Math.Max(0, cap - pending), before + amount); return s.charges[tree] - before; }
 /// <summary>
 /// Each actor may hold only one grant. The amount is limited by the tree's current charge and
 /// moved into the grant, so charge plus pending stays unchanged. Seq values come from grantSerial,
 /// so they keep rising.
 /// </summary>
 public static Grant Reserve(SharedState s, int actor, int view, int tree, float requested, double now, double lifetime) { if (s.grants.Any(g => g.actor == actor) || tree < 0 || tree >= s.charges.Length || !Finite(requested) || requested <= 0) return null; float amount = Math.Min(s.charges[tree], requested); if (amount <= 0.000001f) return null; var grant = new Grant { seq = ++s.grantSerial, actor = actor, view = view, tree = tree, amount = amount, expires = now + lifetime }; s.charges[tree] = Math.Max(0, s.charges[tree] - amount); s.grants = s.grants.Concat(new[] { grant }).ToArray(); return grant; }
 /// <summary>
 /// Used may exceed the grant by 0.00001 as a float tolerance. The refund is capped at cap minus
 /// the other grants on the tree, and any excess is dropped. For example, amount 4, used 1, charge
 /// 5, cap 10 and other grants 2 give min(8, 8) = 8.
 /// </summary>
 public static bool Resolve(SharedState s, int actor, int seq, float used, float cap) { var grant = s.grants.FirstOrDefault(g => g.actor == actor && g.seq == seq); if (grant == null || !Finite(used) || used < 0 || used > grant.amount + 0.00001f) return false; float pending = s.grants.Where(g => !ReferenceEquals(g, grant) && g.tree == grant.tree).Sum(g => g.amount); s.charges[grant.tree] = Math.Min(Math.Max(0, cap - pending), s.charges[grant.tree] + Math.Max(0, grant.amount - used)); s.grants = s.grants.Where(g => !ReferenceEquals(g, grant)).ToArray(); return true; }
 /// <summary>
 /// Offered 5, current 8 and cap 10 give 2; an ineligible target accepts nothing.
 /// </summary>
 public static float Accepted(float offered, float current, float cap, bool eligible) { return eligible ? Math.Max(0, Math.Min(offered, cap - current)) : 0; }
 /// <summary>
 /// The actor's granted charge goes to abandonedCharge, not back to the trees.
 /// </summary>
 public static void Abandon(SharedState s, int actor) { s.abandonedCharge += s.grants.Where(g => g.actor == actor).Sum(g => g.amount); s.grants = s.grants.Where(g => g.actor != actor).ToArray(); }
 /// <summary>
 /// A later entry must be smaller by more than 1e-8 to win, so near-ties keep the earlier index.
 /// Non-finite entries are skipped, and the result is -1 if none remain.
 /// </summary>
 public static int Nearest(double[] squaredDistances) { int best = -1; double distance = double.PositiveInfinity; for (int i = 0; i < squaredDistances.Length; ++i) if (Finite(squaredDistances[i]) && squaredDistances[i] < distance - 0.00000001) { distance = squaredDistances[i]; best = i; } return best; }
 /// <summary>
 /// The countdown resets to interval whenever the tree holds no charge, counting grants, and runs
 /// only while the tree is occupied. It returns true when the timer has run out and some charge is
 /// free, not just reserved.
 /// </summary>
 public static bool AdvanceTransfer(SharedState s, int tree, double delta, bool occupied, float interval) { float available = s.charges[tree] + s.grants.Where(g => g.tree == tree).Sum(g => g.amount); if (available <= 0.000001f) { s.transferRemaining[tree] = interval; return false; } if (!occupied) return false; s.transferRemaining[tree] = Math.Max(0, s.transferRemaining[tree] - (float)Math.Max(0, delta)); return s.transferRemaining[tree] <= 0.000001f && s.charges[tree] > 0.000001f; }
 /// <summary>
 /// The timer resets only when a reservation succeeds; after a failed one it stays at zero, so a
 /// later call tries again.
 /// </summary>
 public static Grant FireTransfer(SharedState s, int tree, int actor, int view, float amount, double now, double lifetime, float interval) { if (s.transferRemaining[tree] > 0.000001f) return null; var grant = Reserve(s, actor, view, tree, amount, now, lifetime); if (grant != null) { grant.burst = true; s.transferRemaining[tree] = interval; } return grant; }
 /// <summary>
 /// A draw of 1 would map to count, so Min brings it back to count - 1.
 /// </summary>
 public static int RandomTarget(int count, double draw) { return count <= 0 ? -1 : Math.Min(count - 1, (int)(Math.Max(0, Math.Min(1, draw)) * count)); }
 /// <summary>
 /// Bursts whose grant is still pending are always kept. The others are kept only if at most 6 old,
 /// newest seq first, up to 64 in total. Sorting by seq matches Validate's rule that burst seq
 /// values rise strictly.
 /// </summary>
 public static void PruneBursts(SharedState s, double now) { var pending = new HashSet<int>(s.grants.Select(g => g.seq)); var kept = s.bursts.Where(b => pending.Contains(b.seq)).ToArray(); int available = Math.Max(0, 64 - kept.Length); var recent = s.bursts.Where(b => !pending.Contains(b.seq) && now - b.at <= 6).OrderByDescending(b => b.seq).Take(available); s.bursts = kept.Concat(recent).OrderBy(b => b.seq).ToArray(); }
 /// <summary>
 /// The interval default of 3 bounds transferRemaining. Grants are limited to 16, each with a
 /// distinct actor and seq at most grantSerial, and bursts are limited to 64.
 /// </summary>
 public static bool Validate(SharedState s, int count, float cap, float interval=3) { if (s == null || string.IsNullOrEmpty(s.epoch) || s.charges == null || s.charges.Length != count || s.transferRemaining == null || s.transferRemaining.Length != count || s.transferOccupied == null || s.transferOccupied.Length != count || s.grants == null || s.grants.Length > 16 || s.bursts == null || s.bursts.Length > 64 || !Finite(s.nextStrikeAt) || !Finite(s.warningAt) || !Finite(s.lastStrikeAt) || s.warningTree < -1 || s.warningTree >= count || s.lastTree < -1 || s.lastTree >= count || s.serial < 0 || s.grantSerial < 0) return false; if (s.charges.Any(q => !Finite(q) || q < 0 || q > cap + 0.00001f) || s.transferRemaining.Any(q => !Finite(q) || q < 0 || q > interval + 0.00001f) || s.grants.Any(g => g == null) || s.grants.Select(g => g.actor).Distinct().Count() != s.grants.Length || s.grants.Select(g => g.seq).Distinct().Count() != s.grants.Length) return false; if (s.grants.Any(g => g.seq <= 0 || g.seq > s.grantSerial || g.actor <= 0 || g.view <= 0 || g.tree < 0 || g.tree >= count || !Finite(g.amount) || g.amount <= 0 || !(g.amount <= cap) || !Finite(g.expires) || (g.burst && (!Finite(g.targetX) || !Finite(g.targetY) || !Finite(g.targetZ))))) return false; for (int i = 0; i < count; ++i) if (s.charges[i] + s.grants.Where(g => g.tree == i).Sum(g => g.amount) > cap + 0.00001f) return false; int previous = 0; foreach (var b in s.bursts) { if (b == null || b.seq <= previous || b.seq > s.grantSerial || b.tree < 0 || b.tree >= count || b.actor <= 0 || b.view <= 0 || !Finite(b.at) || !Finite(b.amount) || b.amount <= 0 || b.amount > cap || !Finite(b.sx) || !Finite(b.sy) || !Finite(b.sz) || !Finite(b.tx) || !Finite(b.ty) || !Finite(b.tz)) return false; previous = b.seq; } return true; }
}
}
