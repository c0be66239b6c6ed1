/*
 * The BepInEx plugin that binds the config, hands the synced settings to SettingsSync, starts the
 * config file watcher and applies every Harmony patch in the assembly. Awake binds all entries
 * before ReadLocalSettings reads them, and PatchAll comes last, once settings and logging exist.
 * Five entries make up ScalingSettings, which SettingsSync may replace with the server's; the
 * static entries are read directly by the patches and stay local. Update drives the watcher's
 * delayed reload on the main thread, and OnDestroy undoes the watcher and the patches.
 */
using System.Collections.Generic;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using DaltaVio.Core;

namespace DaltaVio
{
    [BepInPlugin(PluginGuid, PluginName, PluginVersion)]
    public class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// Also the Harmony id, so UnpatchAll(PluginGuid) removes only this plugin's patches.
        /// </summary>
        public const string PluginGuid = "com.obvivia.valheim.talnerelprogressionscaling";
        public const string PluginName = "Talnerel Progression Scaling";
        public const string PluginVersion = "0.1.3";

        /// <summary>
        /// Set first in Awake; Detail and the patches write through it.
        /// </summary>
        internal static ManualLogSource Log;
        /// <summary>
        /// The static entries are read directly by the patches and are not part of ScalingSettings,
        /// so a server never sends them to clients.
        /// </summary>
        internal static ConfigEntry<bool> LogDetails;
        internal static ConfigEntry<string> CountedEvents;
        internal static ConfigEntry<float> GammeltrollsPerStep;
        internal static ConfigEntry<string> GammeltrollPrefab;
        internal static ConfigEntry<float> GammeltrollMinDistance;
        internal static ConfigEntry<float> GammeltrollMaxDistance;

        /// <summary>
        /// Read only through ReadLocalSettings, which combines them into the synced
        /// ScalingSettings.
        /// </summary>
        ConfigEntry<bool> enabledSetting;
        ConfigEntry<int> maxSteps;
        ConfigEntry<float> spawnIncreasePerStep;
        ConfigEntry<float> starChancePerStep;
        ConfigEntry<string> excludedCreatures;
        Harmony harmony;
        ConfigWatcher configWatcher;

        void Awake()
        {
            Log = Logger;

            // The synced entries take their defaults from ScalingSettings.Default; the others have
            // theirs written inline.
            var defaults = ScalingSettings.Default;
            maxSteps = Config.Bind("1 - Steps", "MaxSteps", defaults.MaxSteps,
                "A step is one cleared Talnerel (counted when its ice starts a Jotunn invasion). Progression stops at this many steps; 3 = the three Talnerels vanilla needs.");
            spawnIncreasePerStep = Config.Bind("1 - Steps", "SpawnIncreasePerStep", defaults.SpawnIncreasePerStep,
                "Added per step to Deep North spawning, as a fraction of vanilla: 0.5 = +50% per step, so 3 steps = 2.5x. Applies to how often creatures spawn, how many may be around at once, group size, Talnerel creatures and Jotunn invasion creatures. 0 turns spawn scaling off.");
            starChancePerStep = Config.Bind("1 - Steps", "StarChancePerStep", defaults.StarChancePerStep,
                "Percentage points added per step to the star chance of Deep North creatures that can have stars (vanilla is about 10%, so 5 per step = 25% at 3 steps). Creatures without stars never get any. 0 turns this off.");
            GammeltrollsPerStep = Config.Bind("1 - Steps", "GammeltrollsPerStep", 1f,
                "Gammeltrolls placed once near each new Jotunn invasion: this many per step, counting the step that started it (1 = first invasion 1, second 2, third 3). They never respawn. 0 turns this off. Server only.");

            enabledSetting = Config.Bind("2 - General", "Enabled", defaults.Enabled,
                "Scale the Deep North with the number of cleared Talnerels. Raid events are never changed. On a server, the server's settings (except those marked server only) apply to every player.");
            excludedCreatures = Config.Bind("2 - General", "ExcludedCreatures", defaults.ExcludedCreatures,
                "Creatures (prefab names, comma separated) that are never scaled. Default: Moose, Jotun Witches (JotunWitch) and Barka. Only hostile creatures are scaled anyway; seals, fish and meteors always stay vanilla.");
            // Configs written by the first releases of this mod listed 'Moose'
            // alone: those get the current default.
            if (excludedCreatures.Value.Trim() == "Moose")
                excludedCreatures.Value = defaults.ExcludedCreatures;
            CountedEvents = Config.Bind("2 - General", "CountedEvents", "",
                "Which started events count as a step, comma separated. Empty = every event started by breaking ice (in Valheim 1.0.20 that is only the Jotunn invasion, internal name jotun_invasion). Server only.");
            LogDetails = Config.Bind("2 - General", "LogDetails", false,
                "Write what the mod scales and spawns to the BepInEx log. For testing.");

            GammeltrollMinDistance = Config.Bind("3 - Gammeltrolls", "MinDistance", 15f,
                "Closest a Gammeltroll is placed to the invasion's centre (the ice), in metres. Server only.");
            GammeltrollMaxDistance = Config.Bind("3 - Gammeltrolls", "MaxDistance", 30f,
                "Farthest a Gammeltroll is placed from the invasion's centre, in metres. Server only.");
            GammeltrollPrefab = Config.Bind("3 - Gammeltrolls", "PrefabName", "",
                "Leave empty to find the Gammeltroll by its in-game name (prefab TrollFrost). Set a prefab name here only if that fails (the log says so). Server only.");

            // Any entry changing rebuilds the full ScalingSettings, including changes to
            // local-only entries; on a server this also resends to everyone.
            Config.SettingChanged += (_, _) => SettingsSync.OnLocalSettingsChanged(ReadLocalSettings());
            // Only stores the local settings; nothing is sent, since no network session need exist
            // yet.
            SettingsSync.Initialize(ReadLocalSettings());

            // Started after binding, so a reload finds every entry in place.
            configWatcher = new ConfigWatcher(Config);

            harmony = new Harmony(PluginGuid);
            harmony.PatchAll();
        }

        /// <summary>
        /// The argument order must match the ScalingSettings constructor.
        /// </summary>
        ScalingSettings ReadLocalSettings()
            => new ScalingSettings(enabledSetting.Value, maxSteps.Value, spawnIncreasePerStep.Value,
                starChancePerStep.Value, excludedCreatures.Value);

        internal static void Detail(string message)
        {
            // The null check covers calls made before LogDetails is bound.
            if (LogDetails != null && LogDetails.Value)
                Log.LogInfo(message);
        }

        /// <summary>
        /// Grows by each distinct message and is never cleared, so messages that differ in any
        /// value are logged anew.
        /// </summary>
        static readonly HashSet<string> LoggedOnce = new HashSet<string>();

        internal static void DetailOnce(string message)
        {
            if (LogDetails != null && LogDetails.Value && LoggedOnce.Add(message))
                Log.LogInfo(message);
        }

        /// <summary>
        /// Reloading from Update keeps SettingChanged, and with it SettingsSync, on the main
        /// thread.
        /// </summary>
        void Update() => configWatcher?.Tick();

        void OnDestroy()
        {
            // The watcher stops before the patches go, and both calls tolerate a field that Awake
            // never set.
            configWatcher?.Dispose();
            harmony?.UnpatchAll(PluginGuid);
        }
    }
}
