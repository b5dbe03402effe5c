/*
 * Holds small deterministic helpers for timing and checks: a linear threshold between a start and
 * a summit coordinate, a seeded pulse clock, and charge and distance rules for an electrical
 * burst. The pulse clock keeps a running deadline that the constructor or Tick walks forward, so a
 * clock built at any elapsed time reaches the same serial and deadline as one ticked from zero.
 */
using System;
using UnityEngine;

namespace MilaLioSolo
{
    public static class MistTiming
    {
        public const float ProgressFraction = 0.35f;

        /// <summary>
        /// Returns the point 35% of the way from entry to summit: entry 10 and summit 110 give 10 +
        /// 0.35 * 100 = 45.
        /// </summary>
        public static float Threshold(float entry, float summit)
            => entry + ProgressFraction * (summit - entry);
    }

    // Deterministic pulse clock: every peer with the same seed and bounds
    // derives the same sequence of intervals from elapsed time alone.
    public sealed class SharedPulse
    {
        private readonly int seed;
        private readonly double minimum, maximum;
        private long serial;
        private double next;

        public SharedPulse(int seed, double min, double max, double elapsed = 0d)
        {
            if (min <= 0d || max < min || double.IsNaN(elapsed) || double.IsInfinity(elapsed) || elapsed < 0d)
                throw new ArgumentException("Invalid shared pulse");
            this.seed = seed;
            minimum = min;
            maximum = max;
            next = Interval(0L);
            Advance(elapsed, false);
        }

        private double Interval(long index)
        {
            unchecked
            {
                uint hash = (uint)seed ^ ((uint)index * 747796405u + 2891336453u);
                hash = (hash ^ hash >> 16) * 2246822519u;
                hash = (hash ^ hash >> 13) * 3266489917u;
                hash ^= hash >> 16;
                return minimum + (maximum - minimum) * (hash / 4294967295d);
            }
        }

        private bool Advance(double now, bool fire)
        {
            bool fired = false;
            int steps = 0;
            while (now >= next)
            {
                serial++;
                next += Interval(serial);
                fired = true;
                if (++steps > 1000000) throw new InvalidOperationException("Pulse clock outside supported run length");
            }
            // Deadlines accumulate instead of restarting from now, so a late call reports one
            // pulse but still advances serial past every missed one.
            return fire & fired;
        }

        public long Serial => serial;

        public bool Tick(double elapsed)
        {
            if (double.IsNaN(elapsed) || double.IsInfinity(elapsed) || elapsed < 0d)
                throw new ArgumentException("Invalid pulse time");
            return Advance(elapsed, true);
        }

        public double Remaining(double elapsed) => Math.Max(0d, next - elapsed);
    }

    public static class ElectricalBurstMath
    {
        public static bool Eligible(float firstCharge, float secondCharge, float squaredDistance)
        {
            // Both charges must be positive, the larger above 0.25, and the squared distance at
            // most 3.0625, meaning a distance of at most 1.75.
            return firstCharge > 0f && secondCharge > 0f && Math.Max(firstCharge, secondCharge) > 0.25f && squaredDistance <= 3.0625f;
        }

        public static float Injury(float ownCharge)
        {
            // Clamps the charge to [0, 1] and divides by three: 1.5 gives 1/3, and a negative
            // charge gives 0.
            return Math.Max(0f, Math.Min(1f, ownCharge)) / 3f;
        }
    }
}
