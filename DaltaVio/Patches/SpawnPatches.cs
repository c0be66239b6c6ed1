/*
 * Harmony patches that scale Deep North spawning with the step count and turn counted invasion
 * starts into steps. DungeonSpawnPatch adds copies of a creature after a spawner's first spawn
 * inside a Talnerel. InvasionStartPatch counts a step and calls Gammeltrolls.PlaceAround when the
 * server starts a counted persistent event, and PersistentEventListPatch logs which events would
 * count. SpawnAreaPatch and SpawnSystemPatch raise caps, intervals and group sizes only while the
 * patched method runs, saving the vanilla values in their prefixes and writing them back in their
 * finalizers. Prefix and postfix or finalizer pass data through __state, and all of them read the
 * factor from Steps.SpawnMultiplier.
 */
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using DaltaVio.Core;
using UnityEngine;

namespace DaltaVio.Patches
{
    // Creature spawners inside a Talnerel spawn extra creatures next to the
    // one they spawned.
    [HarmonyPatch(typeof(CreatureSpawner), nameof(CreatureSpawner.Spawn))]
    static class DungeonSpawnPatch
    {
        /// <summary>
        /// Extras land anywhere within this many metres, horizontally, of the spawned creature.
        /// </summary>
        const float ExtraRadius = 1.5f;

        /// <summary>
        /// Gives read access to the spawner's private m_nview field.
        /// </summary>
        static readonly AccessTools.FieldRef<CreatureSpawner, ZNetView> NView =
            AccessTools.FieldRefAccess<CreatureSpawner, ZNetView>("m_nview");

        // Extra creatures come only with a spawner's first spawn, not with respawns.
        static void Prefix(CreatureSpawner __instance, out bool __state)
        {
            // Read before Spawn runs, so the connection reflects the state before this call; a
            // spawner without a ZDO never gets extras.
            var zdo = NView(__instance)?.GetZDO();
            var connection = zdo?.GetConnection();
            // True when the spawner has no connection yet, or one of a type other than Spawned; a
            // Spawned connection marks a spawner that has spawned before.
            __state = zdo != null && (connection == null || connection.m_type != ZDOExtraData.ConnectionType.Spawned);
        }

        static void Postfix(CreatureSpawner __instance, ZNetView __result, bool __state)
        {
            // Only a successful spawn of a creature with MonsterAI, whose prefab is not excluded,
            // from a spawner at an interior position in a Talnerel zone gets extras.
            if (!__state || __result == null || __result.GetComponent<MonsterAI>() == null
                || SettingsSync.Current.IsExcluded(__instance.m_creaturePrefab.name)
                || !Places.IsInTalnerel(__instance.transform.position))
                return;

            // Places.TakeShare keeps its carried fraction per zone in the same dictionary
            // SpawnAreaPatch uses, and Places.Reset clears it on ZNet.Awake.
            var multiplier = Steps.SpawnMultiplier;

            // Whole extra creatures come from a fraction carried per zone.
            var extra = Places.TakeShare(__instance.transform.position, 1, multiplier);
            if (extra <= 0)
                return;

            // Extras copy the spawned creature's level, and fall back to 1 when it has no
            // Character.
            var level = __result.GetComponent<Character>() is { } character ? character.GetLevel() : 1;
            for (var i = 0; i < extra; i++)
            {
                // The offset is horizontal only; the height is fixed on the next lines.
                var offset = UnityEngine.Random.insideUnitCircle * ExtraRadius;
                var position = __result.transform.position + new Vector3(offset.x, 0f, offset.y);
                // When FindFloor finds nothing, the extra keeps the spawned creature's height.
                if (ZoneSystem.instance.FindFloor(position, out var groundHeight))
                    position.y = groundHeight;
                // Extras are plain instances of the spawner's prefab; this code links none of them
                // to the spawner.
                var creature = UnityEngine.Object.Instantiate(__instance.m_creaturePrefab, position,
                    Quaternion.Euler(0f, UnityEngine.Random.Range(0f, 360f), 0f));
                // Level 1 is left at the prefab's default, so SetLevel is called only for starred
                // creatures.
                if (level > 1)
                    creature.GetComponent<Character>()?.SetLevel(level);
            }
            Plugin.Detail($"Talnerel spawner {__instance.m_creaturePrefab.name}: +{extra} ({multiplier:0.##}x)");
        }
    }

    // Each persistent event the server starts that is listed in CountedEvents
    // counts as one cleared Talnerel and places Gammeltrolls around it.
    [HarmonyPatch(typeof(PersistentEventSystem), nameof(PersistentEventSystem.RPC_RequestStartEvent))]
    static class InvasionStartPatch
    {
        /// <summary>
        /// Records the active event count before the RPC, so the postfix can tell whether an event
        /// was added.
        /// </summary>
        static void Prefix(PersistentEventSystem __instance, out int __state)
            => __state = __instance.m_activePersistentEvents.list.Count;

        static void Postfix(PersistentEventSystem __instance, int sourceEventId, int __state)
        {
            var active = __instance.m_activePersistentEvents.list;
            // Clients return here too, so the step count and Gammeltrolls are handled by the
            // server alone.
            if (!ZNet.instance.IsServer() || active.Count <= __state)
                return;                                      // the start was denied

            // The newly started event is taken to be the last entry of the active list.
            var started = active[active.Count - 1];
            var eventInfo = __instance.GetEventInfo(sourceEventId);
            // The event's internal name is matched against CountedEvents; the matching itself is
            // done in Progression.IsCountedEvent.
            if (!Progression.IsCountedEvent(eventInfo.internalName, Plugin.CountedEvents.Value))
            {
                Plugin.Detail($"Event {eventInfo.internalName} is not in CountedEvents; not a Talnerel clear.");
                return;
            }

            // At MaxSteps the counter no longer rises, but Increment still returns the capped
            // value, so Gammeltrolls are placed again for that step.
            var steps = Steps.Increment();
            Plugin.Log.LogInfo($"Talnerel cleared ({eventInfo.internalName} started). Step {steps} of {SettingsSync.Current.MaxSteps}.");
            Gammeltrolls.PlaceAround(started.position, steps);
        }
    }

    // Once per session, so the log names the event entry the mod reacts to.
    [HarmonyPatch(typeof(PersistentEventSystem), nameof(PersistentEventSystem.Start))]
    static class PersistentEventListPatch
    {
        /// <summary>
        /// Uses the CountedEvents value as it is when the event system starts; later config changes
        /// are not logged again.
        /// </summary>
        static void Postfix(PersistentEventSystem __instance)
        {
            foreach (var ev in __instance.m_possibleEvents)
            {
                var counted = Progression.IsCountedEvent(ev.internalName, Plugin.CountedEvents.Value);
                Plugin.Log.LogInfo($"Persistent event '{ev.internalName}' (biomes {ev.biomes}) counts as a Talnerel clear: {counted}");
            }
        }
    }

    // A spawn area inside a Talnerel or an active invasion gets raised nearby
    // and total caps while it spawns; the vanilla values are restored afterwards.
    [HarmonyPatch(typeof(SpawnArea), nameof(SpawnArea.SpawnOne))]
    static class SpawnAreaPatch
    {
        /// <summary>
        /// A default Saved has Changed false, which tells the finalizer there is nothing to
        /// restore.
        /// </summary>
        struct Saved
        {
            public bool Changed;
            public int MaxNear;
            public int MaxTotal;
        }

        // The extra nearby count per area, worked out again only when the
        // multiplier or the vanilla cap changes.
        sealed class Share
        {
            public float Multiplier;
            public int BaseMaxNear;
            public int ExtraNear;
        }

        /// <summary>
        /// Keyed by the area instance, so an entry goes away with its area.
        /// </summary>
        static readonly ConditionalWeakTable<SpawnArea, Share> Shares = new ConditionalWeakTable<SpawnArea, Share>();

        static void Prefix(SpawnArea __instance, out Saved __state)
        {
            __state = default;
            // Outside a Talnerel and any active persistent event the factor is 1, which leaves the
            // area unchanged.
            var multiplier = Places.IsInTalnerel(__instance.transform.position) || IsInInvasion(__instance)
                ? Steps.SpawnMultiplier : 1f;
            if (multiplier <= 1f || OnlyExcluded(__instance))
                return;

            var share = Shares.GetOrCreateValue(__instance);
            // The finalizer puts m_maxNear back each time, so BaseMaxNear is compared with the
            // vanilla cap, not the raised one.
            if (share.Multiplier != multiplier || share.BaseMaxNear != __instance.m_maxNear)
            {
                share.Multiplier = multiplier;
                share.BaseMaxNear = __instance.m_maxNear;
                share.ExtraNear = Places.TakeShare(__instance.transform.position, __instance.m_maxNear, multiplier);
                Plugin.Detail($"Spawn area at {__instance.transform.position}: max nearby {__instance.m_maxNear} -> {__instance.m_maxNear + share.ExtraNear} ({multiplier:0.##}x)");
            }

            // The vanilla caps are saved before anything is raised, and Changed true makes the
            // finalizer write them back.
            __state = new Saved { Changed = true, MaxNear = __instance.m_maxNear, MaxTotal = __instance.m_maxTotal };
            __instance.m_maxNear += share.ExtraNear;
            // The total cap is scaled from the saved vanilla value on every call, so it never
            // grows across calls.
            __instance.m_maxTotal = Progression.ScaleCount(__state.MaxTotal, multiplier);
        }

        /// <summary>
        /// Runs whether SpawnOne returns or throws; returning __exception unchanged lets any
        /// exception carry on.
        /// </summary>
        static Exception Finalizer(SpawnArea __instance, Saved __state, Exception __exception)
        {
            if (__state.Changed)
            {
                __instance.m_maxNear = __state.MaxNear;
                __instance.m_maxTotal = __state.MaxTotal;
            }
            return __exception;
        }

        // A spawner that only lists excluded creatures stays vanilla: its caps
        // would otherwise be raised for nothing.
        static bool OnlyExcluded(SpawnArea area)
        {
            // Null prefabs are ignored: a list of an excluded Moose and a null entry counts as
            // only excluded.
            foreach (var data in area.m_prefabs)
                if (data.m_prefab != null && !SettingsSync.Current.IsExcluded(data.m_prefab.name))
                    return false;
            // An empty prefab list returns false, so such an area is still scaled.
            return area.m_prefabs.Count > 0;
        }

        // True while a persistent event is active at the area.
        static bool IsInInvasion(SpawnArea area)
        {
            // Also false when no PersistentEventSystem exists.
            return PersistentEventSystem.instance != null
                && PersistentEventSystem.instance.GetActiveEvent(area.transform.position) != null;
        }
    }

    // Spawn data is shared, so every change is restored in the finalizer,
    // whether UpdateSpawnList returns or throws.
    [HarmonyPatch(typeof(SpawnSystem), nameof(SpawnSystem.UpdateSpawnList))]
    static class SpawnSystemPatch
    {
        /// <summary>
        /// Holds the SpawnData object itself together with its four original values, so Restore
        /// writes them back onto that same shared object.
        /// </summary>
        readonly struct Saved
        {
            public readonly SpawnSystem.SpawnData Data;
            public readonly float Interval;
            public readonly int MaxSpawned;
            public readonly int GroupSizeMin;
            public readonly int GroupSizeMax;

            public Saved(SpawnSystem.SpawnData data)
            {
                Data = data;
                Interval = data.m_spawnInterval;
                MaxSpawned = data.m_maxSpawned;
                GroupSizeMin = data.m_groupSizeMin;
                GroupSizeMax = data.m_groupSizeMax;
            }

            public void Restore()
            {
                Data.m_spawnInterval = Interval;
                Data.m_maxSpawned = MaxSpawned;
                Data.m_groupSizeMin = GroupSizeMin;
                Data.m_groupSizeMax = GroupSizeMax;
            }
        }

        // Only the main thread calls UpdateSpawnList, so the restore list is shared.
        static readonly List<Saved> Changed = new List<Saved>();
        /// <summary>
        /// Whether a prefab has MonsterAI, cached for each prefab object and never cleared.
        /// </summary>
        static readonly Dictionary<GameObject, bool> HostilePrefabs = new Dictionary<GameObject, bool>();

        static void Prefix(SpawnSystem __instance, List<SpawnSystem.SpawnData> spawners, bool eventSpawners)
        {
            // Cleared first, so a call that returns early leaves the finalizer nothing to restore.
            Changed.Clear();
            var settings = SettingsSync.Current;
            var multiplier = Steps.SpawnMultiplier;
            // Entries for event spawning are never touched, and neither are any when the factor is
            // 1 or less.
            if (multiplier <= 1f || spawners == null || eventSpawners)
                return;

            // The spawn system's zone seeds the roll for the maximum.
            var zone = ZoneSystem.GetZone(__instance.transform.position);
            foreach (var data in spawners)
                ScaleEntry(data, settings, multiplier, zone);
        }

        static void ScaleEntry(SpawnSystem.SpawnData data, ScalingSettings settings, float multiplier, Vector2s zone)
        {
            // Only hostile, non-excluded prefabs are scaled, and then only when tied to a
            // persistent event or in a biome Progression.IsDeepNorth accepts; a null prefab fails
            // IsHostile before its name is read.
            if (!IsHostile(data.m_prefab) || settings.IsExcluded(data.m_prefab.name)
                || (string.IsNullOrEmpty(data.m_requiredPersistentEvent) && !Progression.IsDeepNorth((int)data.m_biome)))
                return;

            // Saved before the first change and added at once, so the finalizer restores this
            // entry even if a later step throws.
            var saved = new Saved(data);
            Changed.Add(saved);
            // Scaled from the saved value, which is the vanilla one since every call ends with a
            // restore.
            data.m_spawnInterval = Progression.ScaleInterval(saved.Interval, multiplier);

            // The maximum rolls alike for every peer in a zone; the group size
            // rolls anew on each update.
            var zoneSeed = Progression.StableRoll($"{zone.x},{zone.y} {Name(data)}");
            // One seed serves both group bounds.
            double minSeed = UnityEngine.Random.value;
            data.m_maxSpawned = Progression.ScaleCountRandom(saved.MaxSpawned, multiplier, zoneSeed);
            data.m_groupSizeMin = Progression.ScaleCountRandom(saved.GroupSizeMin, multiplier, minSeed);
            // If rounding put the minimum above the maximum, the maximum is raised to the minimum.
            data.m_groupSizeMax = Math.Max(data.m_groupSizeMin,
                Progression.ScaleCountRandom(saved.GroupSizeMax, multiplier, minSeed));

            // Checked first so the message is built only when detailed logging is on; DetailOnce
            // then drops repeats.
            if (Plugin.LogDetails.Value)
                Plugin.DetailOnce($"Scaled {Name(data)} ({(!string.IsNullOrEmpty(data.m_requiredPersistentEvent) ? "invasion" : "world")}): "
                    + $"interval {saved.Interval}->{data.m_spawnInterval}, max {saved.MaxSpawned} "
                    + $"and group {saved.GroupSizeMin}-{saved.GroupSizeMax} x{multiplier:0.##} on average (rounded at random)");
        }

        static bool IsHostile(GameObject prefab)
        {
            if (prefab == null)
                return false;
            if (!HostilePrefabs.TryGetValue(prefab, out var hostile))
            {
                hostile = prefab.GetComponent<MonsterAI>() != null;
                HostilePrefabs[prefab] = hostile;
            }
            return hostile;
        }

        /// <summary>
        /// Falls back to the entry's own name when it has no prefab.
        /// </summary>
        static string Name(SpawnSystem.SpawnData data) => data.m_prefab != null ? data.m_prefab.name : data.m_name;

        /// <summary>
        /// Restores every changed entry whether UpdateSpawnList returned or threw, then rethrows
        /// any exception by returning it.
        /// </summary>
        static Exception Finalizer(Exception __exception)
        {
            foreach (var saved in Changed)
                saved.Restore();
            Changed.Clear();
            return __exception;
        }
    }
}
