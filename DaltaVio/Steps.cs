using System.Collections.Generic;
using DaltaVio.Core;
using UnityEngine;

namespace DaltaVio
{
    static class Places
    {
        // Zones known to hold a Talnerel dungeon.
        static readonly HashSet<Vector2s> TalnerelZones = new HashSet<Vector2s>();
        // Carried fractions of extra spawns, per zone.
        static readonly Dictionary<Vector2s, float> Carry = new Dictionary<Vector2s, float>();

        public static void Reset()
        {
            TalnerelZones.Clear();
            Carry.Clear();
        }

        /// <summary>
        /// The zone's carry is read, updated and stored back even when no extra comes out, so
        /// fractions build up over calls.
        /// </summary>
        public static int TakeShare(Vector3 position, int baseCount, float multiplier)
        {
            var zone = ZoneSystem.GetZone(position);
            Carry.TryGetValue(zone, out var carry);
            var extra = Progression.TakeShare(ref carry, baseCount, multiplier);
            Carry[zone] = carry;
            return extra;
        }

        // An interior position counts when a dungeon generator with the
        // Talnerel theme stands in the same zone; such zones are remembered.
        public static bool IsInTalnerel(Vector3 position)
        {
            // The interior test comes first, so the scene is scanned only for interior positions
            // in zones not yet known.
            if (!Character.InInterior(position))
                return false;
            var zone = ZoneSystem.GetZone(position);
            // Only hits are remembered. A zone without a Talnerel is scanned again on every call.
            if (TalnerelZones.Contains(zone))
                return true;
            foreach (var generator in UnityEngine.Object.FindObjectsByType<DungeonGenerator>(
                         FindObjectsSortMode.None))
            {
                if (ZoneSystem.GetZone(generator.transform.position) == zone
                    && (generator.m_themes & Room.Theme.Mistlands) != 0)
                {
                    TalnerelZones.Add(zone);
                    return true;
                }
            }
            return false;
        }
    }

    static class Steps
    {
        public static int Count
        {
            get
            {
                // Without a ZoneSystem or the key, the count is 0 and the multiplier is whatever
                // SpawnMultiplier gives for 0 steps.
                if (ZoneSystem.instance == null || !ZoneSystem.instance.GetGlobalKey(Progression.ClearCountKey, out var value))
                    return 0;
                // The current MaxSteps caps the stored count on every read, so lowering MaxSteps
                // takes effect at once.
                return SettingsSync.Current.CapSteps(Progression.ParseClearCount(value));
            }
        }

        // Server only: counts one cleared Talnerel and returns the new total:
        // the capped per-world counter, which is what travels from the server
        // to every client.
        public static int Increment()
        {
            var before = Count;
            var after = SettingsSync.Current.CapSteps(before + 1);
            // At the cap the key is not written again, and the same count is returned.
            if (after != before)
                ZoneSystem.instance.SetGlobalKey(Progression.ClearCountKeyLine(after));
            return after;
        }

        // The spawn factor for the current step count.
        public static float SpawnMultiplier => SettingsSync.Current.SpawnMultiplier(Count);
    }
}
