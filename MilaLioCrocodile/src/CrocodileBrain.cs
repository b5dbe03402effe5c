using System;
using System.Collections.Generic;
using System.Linq;

namespace MilaLioCrocodile
{
    /// <summary>One crocodile as the host simulates it and every snapshot carries it.</summary>
    [Serializable]
    public sealed class Agent { public int id, target, serial, releasedView, releaseSerial; public bool releasedAtNest; public double releasedAt; public Mode mode; public P pos, nest; public float yaw, speed, hop; public P lungeFrom, lungeEnd; public double lungeAt, attackReadyAt, until, captureAt, lastProgress, cooldownUntil; public P lastProgressPos; public string reason; }
    /// <summary>A player the crocodiles can see: photon view id, feet in the terrain frame, running pace.</summary>
    public sealed class Person { public int id; public P pos; public float speed; public bool captured; }
    [Serializable]
    public sealed class Rules
    {
        public int nestCount = 10;
        public float wanderRadius = 6, detectRadius = 10, chaseRadius = 24, biteDistance = 1.8f, biteWindup = .45f, cooldown = 20, maxDragSeconds = 14, releaseKnockdownSeconds = 5, biteLungeDistance = 2.8f, biteLungeSeconds = .34f, biteHopHeight = .6f, biteRecovery = .6f;
    }
    public static class PopulationRule
    {
        /// <summary>One crocodile per generated nest, at most nestCount.</summary>
        public static int Choose(Random random, int available, int nestCount) { return Math.Min(available, nestCount); }
    }
    public static class MovementPace
    {
        /// <summary>
        /// Ground speed where one physics step's push (force × step) equals what drag takes back
        /// (v × drag × step of the pushed speed): v = force × (1 − drag × step) / drag, times the multiplier.
        /// </summary>
        public static float Normal(float force, float drag, float step, float multiplier) { return force * (1 - drag * step) / drag * multiplier; }
    }
    /// <summary>Each nest release knocks its player down once: per epoch, agent, release serial and player, while still recent.</summary>
    public sealed class ReleaseReceipts
    {
        readonly HashSet<string> taken = new HashSet<string>();
        public bool Take(string epoch, Agent a, int view, double now, float knockdownSeconds, out float duration)
        {
            duration = (float)Math.Min(knockdownSeconds, knockdownSeconds - (now - a.releasedAt));
            if (a.releasedView != view || !a.releasedAtNest || a.releaseSerial < 1 || duration <= 0) return false;
            return taken.Add(epoch + ":" + a.id + ":" + a.releaseSerial + ":" + view);
        }
    }
    /// <summary>
    /// The host's crocodile: wanders around its nest, chases an unheld player who comes within the
    /// detect radius (while the player stays within the chase radius of the nest), winds up, lunges
    /// with a hop and bites when the jaw ends within the bite distance of the player's feet, then
    /// drags the player home while the victim acknowledges the grab, releases at the nest, roams
    /// through its cooldown and returns. A crocodile that makes no headway for StuckSeconds gives up
    /// what it was doing.
    /// </summary>
    public static class Brain
    {
        const float WanderSpeed = 1f, ReturnSpeed = 2.5f, DragSpeed = 2.2f, NestReach = 1.2f, StuckDistance = .75f, MouthForward = 1.6f, MouthHeight = .44f, Swim = .3f;
        const double StuckSeconds = 3, AckSeconds = 2;
        static readonly float[] Turns = { 0, 45, -45, 90, -90 };
        public static Agent Spawn(int id, P nest) { return new Agent { id = id, target = -1, releasedView = -1, mode = Mode.Wander, pos = nest, nest = nest, lungeFrom = nest, lungeEnd = nest, lastProgressPos = nest, yaw = id * 137.5f % 360, reason = "spawned at nest" }; }
        static float Flat(P a, P b) { return (float)Math.Sqrt((a.x - b.x) * (a.x - b.x) + (a.z - b.z) * (a.z - b.z)); }
        static float Distance(P a, P b) { return (float)Math.Sqrt((a.x - b.x) * (a.x - b.x) + (a.y - b.y) * (a.y - b.y) + (a.z - b.z) * (a.z - b.z)); }
        static float Heading(P from, P to) { return (float)(Math.Atan2(to.x - from.x, to.z - from.z) * 180 / Math.PI); }
        /// <summary>The jaw tip in the terrain frame.</summary>
        public static P Mouth(Agent a) { double r = a.yaw * Math.PI / 180; return new P(a.pos.x + (float)Math.Sin(r) * MouthForward, a.pos.y + a.hop + MouthHeight, a.pos.z + (float)Math.Cos(r) * MouthForward); }
        /// <summary>Ground height, or just under the water surface where the water is deeper.</summary>
        static float Surface(NavGrid nav, float x, float z) { float h = nav.Height(x, z); int i = nav.Index(new P(x, 0, z)); return i >= 0 && nav.water[i] > -90000 && nav.water[i] - Swim > h ? nav.water[i] - Swim : h; }
        static void Set(Agent a, Mode mode, double now, string reason) { a.mode = mode; a.reason = reason; a.lastProgress = now; a.lastProgressPos = a.pos; }
        static bool Hunted(Agent a, Person p, Rules rules) { return p != null && !p.captured && Flat(p.pos, a.nest) <= rules.chaseRadius; }
        public static void Tick(Agent a, List<Person> people, NavGrid nav, Rules rules, double now, float dt, Random random, Func<P, P, bool> clear, Func<int, bool> attached)
        {
            Person target = people.FirstOrDefault(p => p.id == a.target);
            switch (a.mode)
            {
                case Mode.Wander:
                    var prey = now < a.attackReadyAt ? null : people.Where(p => Flat(p.pos, a.pos) <= rules.detectRadius && Hunted(a, p, rules)).OrderBy(p => Flat(p.pos, a.pos)).FirstOrDefault();
                    if (prey != null) { a.target = prey.id; Set(a, Mode.Chase, now, "chasing player " + prey.id); break; }
                    Roam(a, nav, rules, now, dt, random, clear); break;
                case Mode.Cooldown:
                    if (now >= a.cooldownUntil) { Set(a, Mode.Return, now, "cooldown over"); break; }
                    Roam(a, nav, rules, now, dt, random, clear); break;
                case Mode.Return:
                    if (Flat(a.pos, a.nest) <= NestReach) { a.speed = 0; Set(a, Mode.Wander, now, "home at nest"); break; }
                    Step(a, Heading(a.pos, a.nest), Math.Min(ReturnSpeed, Flat(a.pos, a.nest) / dt), nav, dt, clear); break;
                case Mode.Chase:
                    if (!Hunted(a, target, rules)) { Lost(a, target, now); break; }
                    if (now >= a.attackReadyAt && Flat(Mouth(a), target.pos) <= rules.biteLungeDistance) { a.speed = 0; a.until = now + rules.biteWindup; Set(a, Mode.Windup, now, "winding up on player " + target.id); break; }
                    Step(a, Heading(a.pos, target.pos), Math.Min(target.speed, 15f), nav, dt, clear); break;
                case Mode.Windup:
                    if (!Hunted(a, target, rules)) { Lost(a, target, now); break; }
                    a.yaw = Heading(a.pos, target.pos); a.speed = 0;
                    if (now < a.until) break;
                    // The lunge ends with the jaw over the player's feet, at most biteLungeDistance away.
                    float reach = Math.Max(0, Math.Min(rules.biteLungeDistance, Flat(a.pos, target.pos) - MouthForward)); double r = a.yaw * Math.PI / 180;
                    P end = new P(a.pos.x + (float)Math.Sin(r) * reach, 0, a.pos.z + (float)Math.Cos(r) * reach); end.y = Surface(nav, end.x, end.z);
                    a.lungeFrom = a.pos; a.lungeEnd = nav.Open(nav.Index(end)) && clear(a.pos, end) ? end : a.pos; a.lungeAt = now; a.until = now + rules.biteLungeSeconds;
                    Set(a, Mode.Lunge, now, "lunging at player " + target.id); break;
                case Mode.Lunge:
                    float t = (float)Math.Min(1, (now - a.lungeAt) / rules.biteLungeSeconds);
                    a.pos = new P(a.lungeFrom.x + (a.lungeEnd.x - a.lungeFrom.x) * t, a.lungeFrom.y + (a.lungeEnd.y - a.lungeFrom.y) * t, a.lungeFrom.z + (a.lungeEnd.z - a.lungeFrom.z) * t);
                    a.hop = rules.biteHopHeight * (float)Math.Sin(Math.PI * t); a.speed = Math.Min(15f, Flat(a.lungeFrom, a.lungeEnd) / rules.biteLungeSeconds);
                    if (t < 1) break;
                    a.hop = 0; a.speed = 0; a.attackReadyAt = now + rules.biteRecovery;
                    if (target != null && !target.captured && Distance(Mouth(a), target.pos) <= rules.biteDistance) { a.serial++; a.captureAt = now; a.until = now + rules.maxDragSeconds; Set(a, Mode.Drag, now, "bit player " + target.id); }
                    else Set(a, Mode.Chase, now, "missed player " + a.target);
                    break;
                case Mode.Drag:
                    // The grab holds only once the victim acknowledges it; until then the crocodile waits.
                    if (!attached(a.target)) { a.speed = 0; if (now - a.captureAt > AckSeconds) Release(a, now, rules, "grab not held"); break; }
                    if (Flat(a.pos, a.nest) <= NestReach) { Release(a, now, rules, "released at nest"); break; }
                    if (now >= a.until) { Release(a, now, rules, "drag time limit"); break; }
                    Step(a, Heading(a.pos, a.nest), Math.Min(DragSpeed, Flat(a.pos, a.nest) / dt), nav, dt, clear); break;
            }
            Progress(a, now, rules, random, a.mode == Mode.Chase && target != null ? target.pos : a.nest);
        }
        static void Lost(Agent a, Person target, double now) { string why = target == null ? "target lost" : target.captured ? "target already held" : "target out of range"; a.target = -1; a.hop = 0; a.speed = 0; Set(a, Mode.Return, now, why); }
        /// <summary>Legs of a few seconds in a random heading, turned home whenever the crocodile is outside the wander radius.</summary>
        static void Roam(Agent a, NavGrid nav, Rules rules, double now, float dt, Random random, Func<P, P, bool> clear)
        {
            if (Flat(a.pos, a.nest) > rules.wanderRadius) a.yaw = Heading(a.pos, a.nest);
            else if (now >= a.until) { a.yaw = (float)(random.NextDouble() * 360); a.until = now + 2 + random.NextDouble() * 3; }
            if (!Step(a, a.yaw, WanderSpeed, nav, dt, clear)) a.until = now;
        }
        /// <summary>One move along the heading, or turned by up to 90° where the cell is closed or the sweep is blocked.</summary>
        static bool Step(Agent a, float heading, float speed, NavGrid nav, float dt, Func<P, P, bool> clear)
        {
            a.speed = 0; if (speed <= 0 || dt <= 0) return true;
            int from = nav.Index(a.pos);
            foreach (float turn in Turns)
            {
                double r = (heading + turn) * Math.PI / 180;
                P to = new P(a.pos.x + (float)Math.Sin(r) * speed * dt, 0, a.pos.z + (float)Math.Cos(r) * speed * dt);
                int cell = nav.Index(to); if (cell < 0 || cell != from && !nav.Open(cell)) continue;
                to.y = Surface(nav, to.x, to.z);
                if (!clear(a.pos, to)) continue;
                a.pos = to; a.yaw = ((heading + turn) % 360 + 360) % 360; a.speed = Math.Min(speed, 15f); return true;
            }
            return false;
        }
        /// <summary>
        /// Headway is the distance covered since the last mark: for a roaming crocodile in any
        /// direction, otherwise towards its goal (the player chased, or the nest), so sliding along a
        /// wall is no headway.
        /// </summary>
        static void Progress(Agent a, double now, Rules rules, Random random, P goal)
        {
            bool moving = a.mode == Mode.Wander || a.mode == Mode.Cooldown || a.mode == Mode.Chase || a.mode == Mode.Return || a.mode == Mode.Drag && now - a.captureAt > AckSeconds;
            float away = Flat(a.lastProgressPos, goal), headway = a.mode == Mode.Wander || a.mode == Mode.Cooldown || away < StuckDistance ? Flat(a.pos, a.lastProgressPos) : ((a.pos.x - a.lastProgressPos.x) * (goal.x - a.lastProgressPos.x) + (a.pos.z - a.lastProgressPos.z) * (goal.z - a.lastProgressPos.z)) / away;
            if (!moving || headway >= StuckDistance) { a.lastProgress = now; a.lastProgressPos = a.pos; return; }
            if (now - a.lastProgress < StuckSeconds) return;
            if (a.mode == Mode.Chase) { a.target = -1; Set(a, Mode.Return, now, "stuck while chasing"); }
            else if (a.mode == Mode.Drag) Release(a, now, rules, "stuck while dragging");
            else if (a.mode == Mode.Return) Set(a, Mode.Wander, now, "stuck while returning");
            else { a.yaw = (a.yaw + 135 + (float)random.NextDouble() * 90) % 360; a.until = now + 3; Set(a, a.mode, now, "stuck; turning away"); }
        }
        public static void Release(Agent a, double now, Rules rules, string reason)
        {
            if (a.mode == Mode.Drag) { a.releasedView = a.target; a.releaseSerial++; a.releasedAt = now; a.releasedAtNest = Flat(a.pos, a.nest) <= NestReach; }
            a.target = -1; a.hop = 0; a.speed = 0; a.until = now; a.cooldownUntil = now + rules.cooldown; a.attackReadyAt = a.cooldownUntil;
            Set(a, Mode.Cooldown, now, reason);
        }
        /// <summary>Crocodiles still after a player whom another crocodile already drags give up and go home.</summary>
        public static IEnumerable<int> DropClaimedTargets(Agent[] agents)
        {
            var held = new HashSet<int>(agents.Where(a => a.mode == Mode.Drag).Select(a => a.target)); var dropped = new List<int>();
            foreach (var a in agents) if ((a.mode == Mode.Chase || a.mode == Mode.Windup || a.mode == Mode.Lunge) && held.Contains(a.target)) { a.target = -1; a.hop = 0; a.speed = 0; a.mode = Mode.Return; a.reason = "target already grabbed"; dropped.Add(a.id); }
            return dropped;
        }
    }
}
