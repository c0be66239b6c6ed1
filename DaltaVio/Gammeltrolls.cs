/*
 * Places a number of Gammeltrolls, once, on dry and fairly flat ground around a newly started
 * invasion. PlaceAround works out how many from the per-step setting and the step count, gets the
 * prefab from FindPrefab, then asks TryFindSpot for one spot per creature and hands each spot to
 * CreateSaved. TryFindSpot samples random points in a ring around the centre and checks the
 * generator height, the slope and the spacing from creatures already placed in the same call. A
 * prefab found by scanning or by the fallback name stays in cachedPrefab for later calls, while a
 * configured prefab name is looked up on every call.
 */
using System.Collections.Generic;
using DaltaVio.Core;
using UnityEngine;

namespace DaltaVio
{
    static class Gammeltrolls
    {
        // The creature's in-game name token, and the prefab name tried when no
        // prefab carries it.
        const string NameToken = "$enemy_trollfrost";
        const string FallbackPrefabName = "TrollFrost";
        const float WaterLevel = 30f;                        // ZoneSystem.m_waterLevel
        /// <summary>
        /// Together with WaterLevel this sets a floor of 31: a generator height of 30.5 is rejected
        /// and 31.2 is accepted.
        /// </summary>
        const float MinHeightAboveWater = 1f;
        /// <summary>
        /// TryFindSpot compares against the cosine of this angle, about 0.866, and not against the
        /// angle itself.
        /// </summary>
        const float MaxSlopeDegrees = 30f;
        /// <summary>
        /// Measured horizontally, and only against spots placed earlier in the same PlaceAround
        /// call.
        /// </summary>
        const float MinDistanceBetween = 6f;
        const float GroundOffset = 0.5f;
        /// <summary>
        /// When every attempt fails, only that one creature is skipped with a warning, and the
        /// remaining ones are still tried.
        /// </summary>
        const int AttemptsPerTroll = 50;
        /// <summary>
        /// Set only by the scan or by the fallback name, and kept for the life of the process; a
        /// configured PrefabName bypasses it.
        /// </summary>
        static GameObject cachedPrefab;

        // Server only (called from the InvasionStartPatch postfix, which checks).
        // Centre is the started event's position.
        public static void PlaceAround(Vector3 center, int steps)
        {
            // A zero or negative count, or disabled scaling, returns before any prefab lookup or
            // logging.
            var count = Progression.GammeltrollCount(Plugin.GammeltrollsPerStep.Value, steps);
            if (count <= 0 || !SettingsSync.Current.Enabled)
                return;
            var prefab = FindPrefab();
            if (prefab == null)
            {
                Plugin.Log.LogWarning($"No Gammeltroll prefab found (looked for a creature named {NameToken}). Set [3 - Gammeltrolls] PrefabName in the config.");
                return;
            }

            // The clamps keep the range valid: a negative MinDistance becomes 0, and MinDistance
            // 40 with MaxDistance 30 gives a ring from 40 to 41 m.
            var min = Mathf.Max(0f, Plugin.GammeltrollMinDistance.Value);
            var max = Mathf.Max(min + 1f, Plugin.GammeltrollMaxDistance.Value);
            var placed = new List<Vector3>();
            // Spots that fail are never added to placed, so the closing log reports how many
            // creatures were actually created, not the count asked for.
            for (var i = 0; i < count; i++)
            {
                if (!TryFindSpot(center, min, max, placed, out var spot))
                {
                    Plugin.Log.LogWarning($"Found no dry, flat ground for Gammeltroll {i + 1} of {count} near {center}.");
                    continue;
                }
                placed.Add(spot);
                // The spot holds the terrain height, so the creature starts 0.5 m above the
                // ground.
                CreateSaved(prefab, spot + Vector3.up * GroundOffset);
            }
            Plugin.Log.LogInfo($"Placed {placed.Count} {prefab.name} near the invasion at {center}.");
        }

        // Created as a ghost, as the game does for its own placements: only the
        // saved object is kept, and the scene builds the creature from it.
        static void CreateSaved(GameObject prefab, Vector3 position)
        {
            ZNetView.StartGhostInit();
            // The finally block ends ghost initialisation even if Instantiate throws, so it is not
            // left active for later code.
            try
            {
                // Only the yaw is random, between 0 and 360 degrees.
                var instance = Object.Instantiate(prefab, position, Quaternion.Euler(0f, Random.Range(0f, 360f), 0f));
                Object.Destroy(instance);
            }
            finally
            {
                ZNetView.FinishGhostInit();
            }
        }

        // Heights come from the world generator, which also answers where no
        // zone is loaded.
        static bool TryFindSpot(Vector3 center, float minDistance, float maxDistance,
            List<Vector3> placed, out Vector3 spot)
        {
            // Worked out once per call, since the angle is a constant.
            var maxSlopeCos = Mathf.Cos(MaxSlopeDegrees * Mathf.Deg2Rad);
            for (var attempt = 0; attempt < AttemptsPerTroll; attempt++)
            {
                // A unit direction times a distance drawn evenly between the bounds: with 15 and
                // 30 each point lies 15 to 30 m from the centre.
                var dir2 = Random.insideUnitCircle.normalized;   // zero when the sample was (almost) the centre
                if (dir2 == Vector2.zero)
                    continue;
                var dist = Random.Range(minDistance, maxDistance);
                var x = center.x + dir2.x * dist;
                var z = center.z + dir2.y * dist;
                // Only x and z are sampled; y comes from the generator, not from loaded terrain.
                var y = WorldGenerator.instance.GetHeight(x, z);
                if (y < WaterLevel + MinHeightAboveWater)
                    continue;                                    // under or just above the water
                // The normal's y is the cosine of the ground's tilt: a 40 degree slope gives about
                // 0.766, below 0.866, so it is rejected.
                if (WorldGenerator.instance.GetNormal(x, z, 1f).y < maxSlopeCos)
                    continue;
                var candidate = new Vector3(x, y, z);
                if (IsTooClose(candidate, placed))
                    continue;
                spot = candidate;
                return true;
            }
            // The caller only reads spot when true is returned.
            spot = Vector3.zero;
            return false;
        }

        static bool IsTooClose(Vector3 candidate, List<Vector3> placed)
        {
            // Utils.DistanceXZ leaves height out, so creatures on different levels still keep 6 m
            // apart.
            foreach (var other in placed)
                if (Utils.DistanceXZ(candidate, other) < MinDistanceBetween)
                    return true;
            return false;
        }

        static GameObject FindPrefab()
        {
            // A set name is trimmed and its lookup result is returned as is, even when null, with
            // no scan and no fallback, so a misspelt name leads to the warning in PlaceAround.
            var configured = Plugin.GammeltrollPrefab.Value?.Trim();
            if (!string.IsNullOrEmpty(configured))
                return ZNetScene.instance.GetPrefab(configured);
            if (cachedPrefab != null)
                return cachedPrefab;

            // The first prefab whose Character has the name token wins; null entries in the scene
            // list are skipped.
            foreach (var prefab in ZNetScene.instance.m_prefabs)
            {
                var character = prefab != null ? prefab.GetComponent<Character>() : null;
                if (character != null && character.m_name == NameToken)
                {
                    cachedPrefab = prefab;
                    Plugin.Detail($"Gammeltroll prefab: {prefab.name}");
                    return cachedPrefab;
                }
            }

            // Guess, so the spawn still happens when $enemy_trollfrost ever
            // stops naming a Gammeltroll.
            var fallback = ZNetScene.instance.GetPrefab(FallbackPrefabName);
            // The fallback counts only if it carries a Character; otherwise cachedPrefab stays
            // null and the next call scans again.
            if (fallback != null && fallback.GetComponent<Character>() != null)
            {
                cachedPrefab = fallback;
                Plugin.Log.LogInfo($"Gammeltroll found by prefab name {FallbackPrefabName}, not by {NameToken}.");
            }
            // Null when neither the scan nor the fallback found anything.
            return cachedPrefab;
        }
    }
}
