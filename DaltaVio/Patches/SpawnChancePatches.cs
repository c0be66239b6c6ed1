/*
 * Harmony postfixes pass the level-up chance from two spawn methods, with a world position,
 * through StarChance.Apply. The SpawnSystem result changes only while StarChance.SpawningHostile
 * is set.
 */
using HarmonyLib;
using UnityEngine;

namespace DaltaVio.Patches
{
    [HarmonyPatch(typeof(SpawnSystem), "GetLevelUpChance", new[] { typeof(Vector3), typeof(float) })]
    internal static class LevelUpChancePatch
    {
        private static void Postfix(Vector3 position, ref float __result)
        {
            if (!StarChance.SpawningHostile) return;
            // Assigning the ref __result replaces the value the original method returned.
            __result = StarChance.Apply(__result, position);
        }
    }

    [HarmonyPatch(typeof(SpawnArea), "GetLevelUpChance")]
    internal static class SpawnAreaLevelUpChancePatch
    {
        private static void Postfix(SpawnArea __instance, ref float __result)
        {
            // The area's transform position is the position passed here.
            __result = StarChance.Apply(__result, __instance.transform.position);
        }
    }
}
