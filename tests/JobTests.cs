// The jobs, each through the mod loaded as BepInEx loads it and the patched game methods.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using DaltaVio;
using DaltaVio.Core;
using HarmonyLib;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// Each test class gets, through this base, its own config folder and a capture of console output
/// in Log so log lines can be asserted. Console.SetOut and the game's static instances are
/// process-wide, which is why the assembly turns off parallel test runs.
/// </summary>
public abstract class Session : IDisposable
{
    /// <summary>
    /// xUnit makes a new class instance for each test, so each test writes to its own temporary
    /// folder.
    /// </summary>
    protected readonly string Folder = Directory.CreateTempSubdirectory("tps").FullName;
    protected readonly StringWriter Log = new StringWriter();
    readonly TextWriter console = Console.Out;

    protected Session() => Console.SetOut(Log);

    /// <summary>
    /// BepInEx names a plugin's config file after its GUID inside Paths.ConfigPath, which
    /// Host.LoadPlugin points at Folder.
    /// </summary>
    protected string ConfigFile => Path.Combine(Folder, Plugin.PluginGuid + ".cfg");

    // A fresh game with these lines in the config file, then a session.
    protected void Start(string config = "", bool server = true, int steps = 0)
    {
        // Written before the load so the plugin binds these values. An empty string leaves every
        // setting to its default, and the plugin then writes each one into the file.
        File.WriteAllText(ConfigFile, config);
        // This private static field outlives each test's game objects and prefabs, so it is set to
        // null before every load. Otherwise a prefab found in an earlier test, such as a
        // TrollFrost, could be reused after PrefabName names another.
        typeof(Plugin).Assembly.GetType("DaltaVio.Gammeltrolls")
            .GetField("cachedPrefab", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, null);
        Host.LoadPlugin(Folder);
        Host.StartSession(server);
        // The clear count can only be set once the session's ZoneSystem exists. For example, steps
        // 2 writes "mps_talnerelclears 2".
        if (steps > 0)
            ZoneSystem.instance.SetGlobalKey("mps_talnerelclears " + steps);
    }

    /// <summary>
    /// A missing key counts as no clears.
    /// </summary>
    protected static int Clears()
        => ZoneSystem.instance.GetGlobalKey("mps_talnerelclears", out var value) ? int.Parse(value) : 0;

    /// <summary>
    /// Saved objects are the ZDOs that ZNetView adds when it wakes. They stay in ZDOMan after their
    /// GameObjects are gone.
    /// </summary>
    protected static List<ZDO> Saved(string prefab) => ZDOMan.instance.m_objects.Where(z => z.m_prefab == prefab).ToList();

    public void Dispose()
    {
        // Destroying the plugin object ends the plugin, which the load test shows removes the
        // Harmony patches, so patches don't carry into the next test.
        Object.Destroy(Host.PluginObject);
        Console.SetOut(console);
        Directory.Delete(Folder, true);
    }
}

public class LoadAndConfigTests : Session
{
    [Fact]
    public void Load_writes_every_setting_binds_patches_and_unpatches_on_destroy()
    {
        Start();
        // Only "key = value" lines are kept; '#' lines and section headers are dropped. The
        // expected order follows the file, section by section.
        var lines = File.ReadAllLines(ConfigFile).Where(l => !l.StartsWith("#") && l.Contains(" = ")).ToArray();
        Assert.Equal(new[]
        {
            "MaxSteps = 3", "SpawnIncreasePerStep = 0.5", "StarChancePerStep = 5", "GammeltrollsPerStep = 1",
            "Enabled = True", "ExcludedCreatures = Barka,JotunWitch,Moose", "CountedEvents = ", "LogDetails = False",
            "MinDistance = 15", "MaxDistance = 30", "PrefabName = ",
        }, lines);
        Assert.Contains("[3 - Gammeltrolls]", File.ReadAllLines(ConfigFile));
        Assert.True(Harmony.HasAnyPatches(Plugin.PluginGuid));
        Object.Destroy(Host.PluginObject);
        Assert.False(Harmony.HasAnyPatches(Plugin.PluginGuid));
    }

    [Fact]
    public void Values_in_the_file_win_and_Moose_alone_becomes_the_default()
    {
        // A file value of just Moose is replaced by the full default list, both in memory and in
        // the file.
        Start("[1 - Steps]\nMaxSteps = 7\n[2 - General]\nExcludedCreatures = Moose\n");
        Assert.Equal(7, SettingsSync.Current.MaxSteps);
        Assert.Equal("Barka,JotunWitch,Moose", SettingsSync.Current.ExcludedCreatures);
        Assert.Contains("ExcludedCreatures = Barka,JotunWitch,Moose", File.ReadAllLines(ConfigFile));
    }

    [Fact]
    public void An_edit_on_disk_is_reloaded_and_sent_a_deleted_file_keeps_the_values()
    {
        Start();
        // RunFrames sends Update about every 20 ms for 1.5 s, giving the plugin time to see the
        // change. The reload goes to target 0, everybody, as "1;3;0.5;20;…": enabled, steps,
        // increase, star chance and excluded names.
        File.WriteAllText(ConfigFile, File.ReadAllText(ConfigFile).Replace("StarChancePerStep = 5", "StarChancePerStep = 20"));
        Host.RunFrames(1.5);
        Assert.Equal(20f, SettingsSync.Current.StarChancePerStep);
        Assert.Contains("Config file changed on disk: settings reloaded.", Log.ToString());
        Assert.Contains((0L, "MPS_Settings", "1;3;0.5;20;Barka,JotunWitch,Moose"),
            ZRoutedRpc.instance.m_sent.Select(m => (m.target, m.method, (string)m.parameters[0])));

        // With the file gone, the last loaded values stay in force.
        File.Delete(ConfigFile);
        Host.RunFrames(1.5);
        Assert.Equal(20f, SettingsSync.Current.StarChancePerStep);

        // "many" is not an integer, so the reload fails and is logged.
        File.WriteAllText(ConfigFile, "[1 - Steps]\nMaxSteps = many\n");
        Host.RunFrames(1.5);
        Assert.Contains("Could not reload the config file", Log.ToString());
    }
}

public class SettingsSyncTests : Session
{
    [Fact]
    public void A_server_sends_its_settings_to_each_joining_peer()
    {
        Start("[1 - Steps]\nMaxSteps = 2\n");
        // On a server, AddPeer fires m_onNewPeer, so exactly one message goes to the new peer's
        // uid 7 and not to everybody.
        ZRoutedRpc.instance.AddPeer(new ZNetPeer { m_uid = 7 });
        var sent = Assert.Single(ZRoutedRpc.instance.m_sent);
        Assert.Equal((7L, "MPS_Settings", "1;2;0.5;5;Barka,JotunWitch,Moose"), (sent.target, sent.method, (string)sent.parameters[0]));
    }

    [Fact]
    public void A_client_takes_settings_only_from_its_server_until_the_next_session()
    {
        // On a client, AddPeer fires no new-peer callback, so nothing is sent, and the first peer,
        // uid 1, becomes the server peer.
        Start(server: false, steps: 2);
        ZRoutedRpc.instance.AddPeer(new ZNetPeer { m_uid = 1 });
        Assert.Empty(ZRoutedRpc.instance.m_sent);
        // Sender 99 is not the server, so this is ignored. The multiplier stays at the local 1 +
        // 0.5 × 2 = 2 for two steps; from peer 1 it becomes 1 + 2 × 2 = 5.
        ZRoutedRpc.instance.HandleRoutedRPC(99, "MPS_Settings", "1;3;2;5;Moose");
        Assert.Equal(2f, Steps.SpawnMultiplier);

        ZRoutedRpc.instance.HandleRoutedRPC(1, "MPS_Settings", "1;3;2;5;Moose");
        Assert.Equal(5f, Steps.SpawnMultiplier);
        ZRoutedRpc.instance.HandleRoutedRPC(1, "MPS_Settings", "1;3;2");
        Assert.Contains("Ignoring unreadable settings from the server: 1;3;2", Log.ToString());
        Assert.Equal("1;3;2;5;Moose", SettingsSync.Current.Encode());

        // A new ZNet waking, as at the start of the next session, brings back the default
        // settings.
        new GameObject("_GameMain").AddComponent<ZNet>();
        Assert.Equal(ScalingSettings.Default.Encode(), SettingsSync.Current.Encode());
    }
}

public class TalnerelClearTests : Session
{
    /// <summary>
    /// At z 5000 the stub world reports the Deep North, where jotun_invasion (event 0) belongs.
    /// </summary>
    static readonly Vector3 Ice = new Vector3(0f, 0f, 5000f);

    [Fact]
    public void A_counted_start_adds_a_step_and_places_Gammeltrolls_apart_around_it()
    {
        // The server starts event 0, counted because no filter is set, so two clears become three.
        // With 1 Gammeltroll per step, 3 are placed between 10 and 20 from the start, on the
        // 40-high ground (above 31) and at least 6 apart.
        Start("[3 - Gammeltrolls]\nMinDistance = 10\nMaxDistance = 20\n", steps: 2);
        PersistentEventSystem.instance.RPC_RequestStartEvent(1, 0, Ice);
        Assert.Equal(3, Clears());
        var trolls = Saved("TrollFrost");
        Assert.Equal(3, trolls.Count);
        Assert.All(trolls, t => Assert.InRange(Utils.DistanceXZ(t.m_position, Ice), 10f, 20f));
        Assert.All(trolls, t => Assert.True(t.m_position.y > 31f));
        Assert.All(trolls, t => Assert.All(trolls.Where(o => o != t), o => Assert.True(Utils.DistanceXZ(t.m_position, o.m_position) >= 6f)));
        Assert.DoesNotContain("found by prefab name", Log.ToString());
        Assert.Contains("Talnerel cleared (jotun_invasion started). Step 3 of 3.", Log.ToString());

        // 1000 away is beyond the event radius of 100, so this start is allowed, but the count
        // stays at MaxSteps.
        PersistentEventSystem.instance.RPC_RequestStartEvent(1, 0, new Vector3(1000f, 0f, 5000f));
        Assert.Equal(3, Clears());                    // capped at MaxSteps
    }

    [Fact]
    public void An_unlisted_event_a_denied_start_and_a_client_count_nothing()
    {
        // Start logs, for every possible event, whether the filter counts it.
        Start("[2 - General]\nCountedEvents = jotun_invasion\n");
        Assert.Contains("Persistent event 'troll_march' (biomes Mountain) counts as a Talnerel clear: False", Log.ToString());
        Assert.Contains("Persistent event 'jotun_invasion' (biomes DeepNorth) counts as a Talnerel clear: True", Log.ToString());
        // Event 1, troll_march, is not in the filter. Its start still makes an active event at
        // Ice, so the next start there is refused by the event system.
        PersistentEventSystem.instance.RPC_RequestStartEvent(1, 1, Ice);
        Assert.Equal(0, Clears());
        PersistentEventSystem.instance.RPC_RequestStartEvent(1, 0, Ice);
        Assert.Equal(0, Clears());                    // denied: an event is active there

        // On a client the event system starts nothing, so nothing is counted or placed.
        Start(server: false);
        PersistentEventSystem.instance.RPC_RequestStartEvent(1, 0, Ice);
        Assert.Equal(0, Clears());
        Assert.Empty(Saved("TrollFrost"));
    }

    [Theory]
    [InlineData(0f, 20f)]                            // under the water line
    [InlineData(2f, 100f)]                           // steeper than 30°
    public void No_Gammeltroll_on_wet_or_steep_ground(float slope, float height)
    {
        Start();
        // With slope 2 the normal's y is 1/√5 ≈ 0.45, a slope of about 63°. With height 20 and no
        // slope the ground lies under water. Either way the clear still counts, but no Gammeltroll
        // is placed.
        WorldGenerator.instance.m_height = (x, z) => height + slope * x;
        PersistentEventSystem.instance.RPC_RequestStartEvent(1, 0, Ice);
        Assert.Equal(1, Clears());
        Assert.Empty(Saved("TrollFrost"));
        Assert.Contains("Found no dry, flat ground for Gammeltroll 1 of 1", Log.ToString());
    }

    [Theory]
    [InlineData("[2 - General]\nEnabled = false\n")]
    [InlineData("[1 - Steps]\nGammeltrollsPerStep = 0\n")]
    public void No_Gammeltroll_when_disabled_or_none_per_step(string config)
    {
        // Neither setting stops the clear from being counted; only the placing is skipped.
        Start(config);
        PersistentEventSystem.instance.RPC_RequestStartEvent(1, 0, Ice);
        Assert.Equal(1, Clears());
        Assert.Empty(Saved("TrollFrost"));
    }

    [Theory]
    [InlineData("Wolf", "Placed 1 Wolf")]
    [InlineData("Nothing", "No Gammeltroll prefab found")]
    public void PrefabName_chooses_the_Gammeltroll(string prefab, string logged)
    {
        // A found prefab replaces TrollFrost; an unknown name places nothing and logs it.
        Start("[3 - Gammeltrolls]\nPrefabName = " + prefab + "\n");
        PersistentEventSystem.instance.RPC_RequestStartEvent(1, 0, Ice);
        Assert.Contains(logged, Log.ToString());
        Assert.Equal(prefab == "Wolf" ? 1 : 0, Saved(prefab).Count);
        Assert.Empty(Saved("TrollFrost"));
    }
}

public class SpawnTests : Session
{
    /// <summary>
    /// Three at a time, up to three, every 100 s, up to three stars. Each test below checks whether
    /// the mod changes these during the call.
    /// </summary>
    static SpawnSystem.SpawnData Data(string prefab, Heightmap.Biome biome, float levelUpChance = 10f) => new SpawnSystem.SpawnData
    {
        m_prefab = ZNetScene.instance.GetPrefab(prefab), m_biome = biome, m_spawnInterval = 100f,
        m_maxSpawned = 3, m_groupSizeMin = 3, m_groupSizeMax = 3, m_maxLevel = 3, m_levelUpChance = levelUpChance,
    };

    [Theory]
    [InlineData("Wolf", Heightmap.Biome.DeepNorth, 6000f, false, 6)]
    [InlineData("Wolf", Heightmap.Biome.DeepNorth, 6000f, true, 3)]     // event spawners
    [InlineData("Fox", Heightmap.Biome.DeepNorth, 6000f, false, 3)]     // not hostile
    [InlineData("Moose", Heightmap.Biome.DeepNorth, 6000f, false, 3)]   // excluded
    [InlineData("Wolf", Heightmap.Biome.Meadows, 0f, false, 3)]
    public void World_spawns_of_the_Deep_North_scale_for_the_call(string prefab, Heightmap.Biome biome, float z, bool eventSpawners, int expected)
    {
        // Two steps at the default 0.5 give × 2: max and group go from 3 to 6 and the interval
        // from 100 to 50, but only for hostile Deep North world spawns that are not excluded. The
        // other rows stay at 3, and afterwards the data must read as before.
        Start("[2 - General]\nLogDetails = true\n", steps: 2);
        var place = new Vector3(0f, 40f, z);
        var data = Data(prefab, biome);
        Host.Place<SpawnSystem>("SpawnSystem", place).UpdateSpawnList(new List<SpawnSystem.SpawnData> { data }, DateTime.Now, eventSpawners);
        Assert.Equal(expected, Host.Levels(prefab, place, 100f).Count);
        Assert.Equal((100f, 3, 3, 3), (data.m_spawnInterval, data.m_maxSpawned, data.m_groupSizeMin, data.m_groupSizeMax));
        Assert.Equal(expected > 3, Log.ToString().Contains($"Scaled {prefab} (world): interval 100->50, max 3 and group 3-3 x2"));
    }

    [Fact]
    public void Spawn_data_is_restored_when_the_spawn_list_throws()
    {
        Start(steps: 2);
        var data = Data("Wolf", Heightmap.Biome.DeepNorth);
        var system = Host.Place<SpawnSystem>("SpawnSystem", new Vector3(0f, 40f, 6000f));
        // GetBiome on a null generator throws inside the patched call; the data must still be
        // restored to its original values.
        WorldGenerator.instance = null;
        Assert.Throws<NullReferenceException>(() => system.UpdateSpawnList(new List<SpawnSystem.SpawnData> { data }, DateTime.Now, false));
        Assert.Equal((100f, 3), (data.m_spawnInterval, data.m_maxSpawned));
    }

    [Theory]
    [InlineData("invasion", "TrollFrost", 6)]
    [InlineData("Talnerel", "TrollFrost", 6)]
    [InlineData("invasion", "Moose", 3)]             // lists only excluded creatures
    [InlineData("nowhere", "TrollFrost", 3)]
    public void Spawn_areas_in_a_Talnerel_or_an_invasion_spawn_beyond_their_caps(string where, string prefab, int expected)
    {
        // x 2000, z 5000 is the Deep North. For Talnerel the area moves to the interior, 5000
        // higher. Starting the invasion counts a clear, so the key is set back to 2 to give both
        // cases × 2.
        Start(steps: 2);
        var place = new Vector3(2000f, 40f, 5000f);
        if (where == "invasion")
            PersistentEventSystem.instance.RPC_RequestStartEvent(1, 0, place);
        if (where == "Talnerel")
            place = Host.Talnerel(place);
        ZoneSystem.instance.SetGlobalKey("mps_talnerelclears 2");
        var area = Host.Area(place, prefab);
        // SpawnOne is repeated until it refuses. The raised cap allows 6 near, while m_maxNear and
        // m_maxTotal must read unchanged afterwards.
        while (area.SpawnOne()) { }
        Assert.Equal(expected, Host.Levels(prefab, place, 20f).Count);
        Assert.Equal((3, 20), (area.m_maxNear, area.m_maxTotal));
    }

    [Theory]
    [InlineData(Room.Theme.Mistlands, 2)]
    [InlineData(Room.Theme.Crypt, 1)]
    public void A_Talnerel_spawner_brings_extra_creatures_of_its_level_on_its_first_spawn(Room.Theme theme, int expected)
    {
        // 50% per step × 2 steps adds 100 to the star chance, so the spawns reach level 3 even
        // with the spawner's own chance at 0.
        Start("[1 - Steps]\nStarChancePerStep = 50\n[2 - General]\nLogDetails = true\n", steps: 2);
        var interior = Host.Talnerel(new Vector3(500f, 0f, 5500f));
        // The theme is changed after placement; only a Mistlands-themed Talnerel gets the extra
        // creature.
        Object.FindObjectsByType<DungeonGenerator>(FindObjectsSortMode.None)[0].m_themes = theme;
        var spawner = Host.Spawner(interior, "Wolf");
        spawner.m_levelupChance = 0f;
        spawner.Spawn();
        Assert.Equal(Enumerable.Repeat(3, expected), Host.Levels("Wolf", interior, 10f));
        Assert.Equal(expected > 1, Log.ToString().Contains("Talnerel spawner Wolf: +1 (2x)"));
        // The spawner's ZDO is now connected to its creature, so this spawn is a respawn and adds
        // just one.
        spawner.Spawn();
        Assert.Equal(expected + 1, Host.Levels("Wolf", interior, 10f).Count);
    }

    [Theory]
    [InlineData("Wolf", 6000f, 3)]
    [InlineData("Wolf", 0f, 1)]                      // outside the Deep North
    [InlineData("Fox", 6000f, 1)]                    // not hostile
    [InlineData("Moose", 6000f, 1)]                  // excluded
    public void Star_chance_rises_for_hostile_Deep_North_spawns(string prefab, float z, int level)
    {
        // The star chance rises from 0 to 0 + 50 × 2 = 100, so a scaled spawn always rolls to
        // level 3; an unscaled one stays at level 1. The area is placed 500 away so its creature
        // is not counted near place.
        Start("[1 - Steps]\nStarChancePerStep = 50\n", steps: 2);
        var place = new Vector3(0f, 40f, z);
        Host.Place<SpawnSystem>("SpawnSystem", place).Spawn(Data(prefab, Heightmap.Biome.DeepNorth, 0f), place, false);
        var area = Host.Area(place + new Vector3(500f, 0f, 0f), prefab);
        area.m_levelupChance = 0f;
        area.SpawnOne();
        Assert.Equal(level, Host.Levels(prefab, place, 10f).Single());
        Assert.Equal(z > 0f ? 3 : 1, Host.Levels(prefab, area.transform.position, 20f).Single());
    }
}
