/*
 * Keeps count of hostile, non-excluded spawns in progress, and raises the star chance at Deep
 * North positions. Enter and Leave bracket SpawnSystem.Spawn and CreatureSpawner.Spawn, with the
 * prefix storing Enter's result in __state and the finalizer passing it to Leave. Apply hands the
 * chance and the step count to the settings' StarChance.
 */
using HarmonyLib;
using DaltaVio.Core;
using UnityEngine;

namespace DaltaVio.Patches
{
    // Tracks whether a hostile, non-excluded creature is being spawned, and
    // raises the star chance of Deep North creatures with the step count.
    static class StarChance
    {
        /// <summary>
        /// A count rather than a flag, so nested spawns keep SpawningHostile true until the
        /// outermost one leaves.
        /// </summary>
        static int spawningHostile;
        internal static bool SpawningHostile => spawningHostile > 0;

        internal static bool Enter(GameObject prefab)
        {
            var scale = prefab != null
                && prefab.GetComponent<MonsterAI>() != null
                && !SettingsSync.Current.IsExcluded(prefab.name);
            if (scale)
                spawningHostile++;
            return scale;
        }

        internal static void Leave(bool entered)
        {
            // Only a call whose Enter counted takes one off, and the count never drops below zero.
            if (entered && spawningHostile > 0)
                spawningHostile--;
        }

        internal static float Apply(float chance, Vector3 position)
        {
            // Without a world generator, or outside the Deep North, the chance is returned
            // unchanged.
            if (WorldGenerator.instance == null
                || !Progression.IsDeepNorth((int)WorldGenerator.instance.GetBiome(position)))
                return chance;
            return SettingsSync.Current.StarChance(chance, Steps.Count);
        }
    }

    [HarmonyPatch(typeof(SpawnSystem), nameof(SpawnSystem.Spawn))]
    static class WorldSpawnStarContext
    {
        static void Prefix(SpawnSystem.SpawnData critter, out bool __state)
            => __state = StarChance.Enter(critter.m_prefab);

        /// <summary>
        /// Runs even when Spawn throws, so the count cannot stay raised.
        /// </summary>
        static System.Exception Finalizer(bool __state, System.Exception __exception)
        {
            StarChance.Leave(__state);
            return __exception;
        }
    }

    [HarmonyPatch(typeof(CreatureSpawner), nameof(CreatureSpawner.Spawn))]
    static class CreatureSpawnerStarContext
    {
        static void Prefix(CreatureSpawner __instance, out bool __state)
            => __state = StarChance.Enter(__instance.m_creaturePrefab);

        static System.Exception Finalizer(bool __state, System.Exception __exception)
        {
            StarChance.Leave(__state);
            return __exception;
        }
    }
}
