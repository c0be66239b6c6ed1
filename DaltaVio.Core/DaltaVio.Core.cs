using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace DaltaVio.Core
{
    /// <summary>
    /// Helpers that scale spawns by the Talnerel clear count.
    /// </summary>
    public static class Progression
    {
        /// <summary>
        /// Key of the Talnerel-clears value.
        /// </summary>
        public const string ClearCountKey = "mps_talnerelclears";

        /// <summary>
        /// Biome flag value of the Deep North.
        /// </summary>
        public const int DeepNorthBiomeBit = 64;

        /// <summary>
        /// True only for the exact Deep North biome mask. A mask that combines the Deep North
        /// with any other biome flag does not count.
        /// </summary>
        public static bool IsDeepNorth(int biomeMask)
        {
            return biomeMask == DeepNorthBiomeBit;
        }

        /// <summary>
        /// Scales a whole spawn count. Never goes below baseCount, and a non-positive baseCount
        /// or a multiplier &lt;= 1 returns it untouched.
        /// </summary>
        public static int ScaleCount(int baseCount, float multiplier)
        {
            if (baseCount <= 0 || multiplier <= 1f) return baseCount;
            // Rounding is half away from zero, so 3 * 1.5 = 4.5 becomes 5 rather than 4.
            return Math.Max(baseCount, (int)Math.Round(baseCount * multiplier, MidpointRounding.AwayFromZero));
        }

        /// <summary>
        /// The same scale, but the scaled value is rounded randomly with the given roll, so over
        /// many rolls it averages the continuous multiplier. Never goes below baseCount.
        /// </summary>
        public static int ScaleCountRandom(int baseCount, float multiplier, double roll)
        {
            if (baseCount <= 0 || multiplier <= 1f) return baseCount;
            return Math.Max(baseCount, RandomRound(baseCount * multiplier, roll));
        }

        /// <summary>
        /// Deterministic [0,1) roll from a string key, so the same key always gives the same roll.
        /// </summary>
        public static double StableRoll(string key)
        {
            // FNV-1a, 32-bit over UTF-16 code units. The multiplication wraps mod 2^32.
            uint hash = 2166136261u;
            string text = key ?? "";
            for (int i = 0; i < text.Length; ++i) hash = (hash ^ text[i]) * 16777619u;
            // The modulo keeps five decimal digits of the hash, so the roll is one of 100000
            // evenly spaced values from 0 to 0.99999.
            return (hash % 100000u) / 100000d;
        }

        /// <summary>
        /// Spawn interval for "more and more of them": a bigger clears multiplier spawns more
        /// often. multiplier &lt;= 1 keeps the interval untouched.
        /// </summary>
        public static float ScaleInterval(float baseInterval, float multiplier)
        {
            if (baseInterval <= 0f || multiplier <= 1f) return baseInterval;
            // A 10 second interval with multiplier 2.5 becomes 4 seconds.
            return baseInterval / multiplier;
        }

        /// <summary>
        /// Random rounding for scaled whole spawn counts: 2.5 becomes 2 or 3 with equal
        /// probability instead of always the same value. Over many rolls the mean equals the
        /// scaled value. roll is any value in [0,1).
        /// </summary>
        public static int RandomRound(float value, double roll)
        {
            if (value <= 0f) return 0;
            int floor = (int)Math.Floor(value);
            // The chance of rounding up equals the fractional part. For 2.5 and a roll of 0.3,
            // floor is 2 and 0.3 < 0.5, so this gives 3; a roll of 0.7 gives 2.
            return floor + (roll < value - floor ? 1 : 0);
        }

        /// <summary>
        /// Carry-based share counter: the extra spawns (baseCount * (multiplier - 1)) accumulate
        /// in a fractional carry instead of being rounded, and each call returns floor(carry)
        /// extra, keeping the remainder in the carry. Returns 0 when there is no increase.
        /// </summary>
        public static int TakeShare(ref float carry, int baseCount, float multiplier)
        {
            if (baseCount <= 0 || multiplier <= 1f) return 0;
            // Small epsilon so a carry that lands just below a whole number (float drift)
            // keeps its expected share instead of skipping a cycle.
            carry += baseCount * (multiplier - 1f);
            // With baseCount 3 and multiplier 1.5, each call adds 1.5, so successive calls return
            // 1, 2, 1, 2.
            int share = (int)Math.Floor(carry + 0.0001f);
            // The carry may end slightly negative, by at most the epsilon, when it was rounded up.
            carry -= share;
            return share;
        }

        /// <summary>
        /// Whether an event name is counted. The filter is a comma-separated list of event
        /// names ("" or whitespace = all events).
        /// </summary>
        public static bool IsCountedEvent(string eventName, string filter)
        {
            if (string.IsNullOrWhiteSpace(filter)) return true;
            foreach (string item in filter.Split(','))
            {
                // Items are trimmed, so "a, b" matches "b". The match ignores case.
                if (string.Equals(item.Trim(), eventName, StringComparison.OrdinalIgnoreCase)) return true;
            }
            return false;
        }

        /// <summary>
        /// Gammeltroll count for a number of steps: perStep * steps, rounded half away from zero.
        /// Returns 0 when either value is not positive.
        /// </summary>
        public static int GammeltrollCount(float perStep, int steps)
        {
            if (perStep <= 0f || steps <= 0) return 0;
            return (int)Math.Round(perStep * steps, MidpointRounding.AwayFromZero);
        }

        /// <summary>
        /// Parses the value half of a "mps_talnerelclears" command ("N", whitespace-tolerant).
        /// Garbage and negatives clamp to 0 (no clears).
        /// </summary>
        public static int ParseClearCount(string value)
        {
            int parsed;
            if (string.IsNullOrEmpty(value) ||
                !int.TryParse(value.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out parsed)) return 0;
            // Values beyond the int range fail TryParse and also give 0.
            return Math.Max(0, parsed);
        }

        /// <summary>
        /// The command line for a clear count.
        /// </summary>
        public static string ClearCountKeyLine(int clears)
        {
            // Invariant culture keeps the number readable by ParseClearCount on any locale.
            return ClearCountKey + " " + Math.Max(0, clears).ToString(CultureInfo.InvariantCulture);
        }
    }

    /// <summary>
    /// Scaling settings that travel as one encoded line. Decoding is strict: anything
    /// malformed is rejected so a half-read configuration is never applied.
    /// </summary>
    public sealed class ScalingSettings
    {
        private const int FieldCount = 5;

        public const int MaxStepsLimit = 20;
        public const float MaxSpawnIncreasePerStep = 5f;
        public const float MaxStarChancePerStep = 50f;

        public static readonly ScalingSettings Default = new ScalingSettings(true, 3, 0.5f, 5f, "Moose, JotunWitch, Barka");

        private readonly HashSet<string> excluded;

        public ScalingSettings(bool enabled, int maxSteps, float spawnIncreasePerStep, float starChancePerStep, string excludedCreatures)
        {
            Enabled = enabled;
            // maxSteps is held in [0, MaxStepsLimit].
            MaxSteps = Math.Min(MaxStepsLimit, Math.Max(0, maxSteps));
            SpawnIncreasePerStep = Clamp(spawnIncreasePerStep, MaxSpawnIncreasePerStep);
            StarChancePerStep = Clamp(starChancePerStep, MaxStarChancePerStep);
            // Splitting on ';' as well as ',' keeps ';' out of ExcludedCreatures, so Encode always
            // yields exactly FieldCount fields. Case-insensitive duplicates keep the first
            // spelling.
            excluded = new HashSet<string>(
                (excludedCreatures ?? "").Split(',', ';').Select(n => n.Trim()).Where(n => n.Length > 0),
                StringComparer.OrdinalIgnoreCase);
            // Sorting gives a canonical list, so the same set of names always encodes to the same
            // line.
            ExcludedCreatures = string.Join(",", excluded.OrderBy(n => n, StringComparer.OrdinalIgnoreCase));
        }

        public bool Enabled { get; }
        public int MaxSteps { get; }
        public float SpawnIncreasePerStep { get; }
        public float StarChancePerStep { get; }
        public string ExcludedCreatures { get; }

        public bool IsExcluded(string prefabName) { return prefabName != null && excluded.Contains(prefabName); }

        /// <summary>Steps clamped to [0, MaxSteps] (defends against forged oversized counts).</summary>
        public int CapSteps(int steps) { return Math.Min(Math.Max(0, steps), MaxSteps); }

        /// <summary>
        /// Multiplier for scaled spawn counts: 1 + increase * capped steps. Exactly 1.0 at any
        /// steps when <see cref="Enabled"/> is false.
        /// </summary>
        public float SpawnMultiplier(int steps)
        {
            if (!Enabled) return 1f;
            // With the default 0.5 per step and 3 steps this is 2.5.
            return 1f + SpawnIncreasePerStep * CapSteps(steps);
        }

        /// <summary>
        /// Star chance for a scaled spawn: vanilla + per-step chance for every capped step
        /// (at most 100). Returns the vanilla chance unchanged when scaling is disabled, there
        /// are no steps, or StarChancePerStep is 0.
        /// </summary>
        public float StarChance(float vanillaChance, int steps)
        {
            int capped = CapSteps(steps);
            if (!Enabled || capped == 0 || StarChancePerStep <= 0f) return vanillaChance;
            // Vanilla 10 with 5 per step over 3 steps gives 25.
            return Math.Min(100f, vanillaChance + StarChancePerStep * capped);
        }

        public string Encode()
        {
            return string.Join(";", new[]
            {
                Enabled ? "1" : "0",
                MaxSteps.ToString(CultureInfo.InvariantCulture),
                F(SpawnIncreasePerStep),
                F(StarChancePerStep),
                ExcludedCreatures,
            });
        }

        public static bool TryDecode(string text, out ScalingSettings settings)
        {
            settings = null;
            if (string.IsNullOrEmpty(text)) return false;
            string[] f = text.Split(';');
            // Field 4 cannot hold ';' because the constructor splits on it, so any other count
            // means a malformed line.
            if (f.Length != FieldCount) return false;
            // The enabled flag is restricted to plain 0/1, as Encode writes it.
            if (f[0] != "0" && f[0] != "1") return false;
            int maxSteps;
            float inc, star;
            if (!int.TryParse(f[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out maxSteps) ||
                !TryParseFloat(f[2], out inc) || !TryParseFloat(f[3], out star)) return false;
            // Well-formed but out-of-range numbers are clamped by the constructor rather than
            // rejected.
            settings = new ScalingSettings(f[0] == "1", maxSteps, inc, star, f[4]);
            return true;
        }

        private static bool TryParseFloat(string text, out float value)
        {
            // NaN and infinities are rejected here. NumberStyles.Float also accepts exponents, and
            // invariant culture requires '.' as the decimal point.
            return float.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out value) &&
                   !float.IsNaN(value) && !float.IsInfinity(value);
        }

        private static float Clamp(float value, float max)
        {
            // NaN needs its own test because every comparison with NaN is false.
            return float.IsNaN(value) || value < 0f ? 0f : Math.Min(max, value);
        }

        /// <summary>
        /// The "R" format round-trips, so TryDecode reads back the same float that was encoded.
        /// </summary>
        private static string F(float value) { return value.ToString("R", CultureInfo.InvariantCulture); }
    }
}
