// One short server session with the mod loaded as BepInEx loads it: a peer joins, the ice
// breaks at two places, the world spawns, and the config file is edited while it runs.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx;
using UnityEngine;
using Object = UnityEngine.Object;

// Drives the mod through a scripted server run, printing the RPCs queued and the level of each
// creature counted near each spawn point. The config file is deleted before Host.LoadPlugin, so
// the plugin's Bind calls find no saved values and write the defaults. Later the file is edited on
// disk, and Host.RunFrames ticks Update for two seconds before the second PrintSent. PrintSent
// empties ZRoutedRpc.instance.m_sent, so each call lists only what was queued since the one
// before.
var configFile = Path.Combine(Paths.ConfigPath, "com.obvivia.valheim.talnerelprogressionscaling.cfg");
if (File.Exists(configFile))
    File.Delete(configFile);                         // each run starts from the defaults
Host.LoadPlugin(Paths.ConfigPath);
Console.WriteLine($"Settings file: {configFile}");
Host.StartSession(server: true);

var peer = new ZNetPeer { m_uid = 42 };
ZRoutedRpc.instance.AddPeer(peer);
PrintSent("Sent to the joining peer");

var events = PersistentEventSystem.instance;
foreach (var ice in new[] { new Vector3(0f, 0f, 5000f), new Vector3(1000f, 0f, 5000f) })
{
    events.RPC_RequestStartEvent(peer.m_uid, 0, ice);
    ZoneSystem.instance.GetGlobalKey("mps_talnerelclears", out var steps);
    Console.WriteLine($"Ice broken at {ice}: steps = {steps}");
}
foreach (var zdo in ZDOMan.instance.m_objects.Where(z => z.m_prefab == "TrollFrost"))
    Console.WriteLine($"  saved Gammeltroll at {zdo.m_position}");

// Deep North world spawns beside the same list outside the Deep North.
foreach (var (place, biome) in new[] { (new Vector3(3000f, 40f, 6000f), Heightmap.Biome.DeepNorth), (new Vector3(3000f, 40f, 0f), Heightmap.Biome.Meadows) })
{
    var system = Host.Place<SpawnSystem>("SpawnSystem", place);
    var wolves = new SpawnSystem.SpawnData
    {
        m_name = "Wolves", m_prefab = ZNetScene.instance.GetPrefab("Wolf"), m_biome = biome,
        m_spawnInterval = 60f, m_maxSpawned = 3, m_groupSizeMin = 2, m_groupSizeMax = 3, m_maxLevel = 3,
    };
    // The same SpawnData goes into ten calls whose times step one minute apart from today's
    // midnight, so each place sees the same list over a simulated ten minutes.
    for (var minute = 0; minute < 10; minute++)
        system.UpdateSpawnList(new List<SpawnSystem.SpawnData> { wolves }, DateTime.Today.AddMinutes(minute), false);
    Console.WriteLine($"Spawn system at {place} ({biome}, vanilla max 3): {Describe("Wolf", place, 100f)}");
}

var interior = Host.Talnerel(new Vector3(500f, 0f, 5500f));
var spawner = Host.Spawner(interior, "Wolf");
spawner.Spawn();
Console.WriteLine($"Talnerel spawner, first spawn: {Describe("Wolf", interior, 10f)}");
spawner.Spawn();
Console.WriteLine($"Talnerel spawner, respawn: {Describe("Wolf", interior, 10f)}");

var area = Host.Area(new Vector3(20f, 40f, 5020f), "TrollFrost");
// Loops until SpawnOne returns false, so it relies on SpawnOne stopping at some limit.
while (area.SpawnOne()) { }
Console.WriteLine($"Spawn area in the invasion (vanilla max near {area.m_maxNear}): {Describe("TrollFrost", area.transform.position, 20f)}");

Console.WriteLine("Editing the settings file: SpawnIncreasePerStep = 1");
// Replace changes the file only if Save wrote the line exactly as "SpawnIncreasePerStep = 0.5",
// with 0.5 as the default in the invariant culture; otherwise the file is written back unchanged.
File.WriteAllText(configFile, File.ReadAllText(configFile).Replace("SpawnIncreasePerStep = 0.5", "SpawnIncreasePerStep = 1"));
Host.RunFrames(2.0);
PrintSent("Sent to everyone");

Object.Destroy(Host.PluginObject);

static string Describe(string prefab, Vector3 near, float radius)
{
    var levels = Host.Levels(prefab, near, radius);
    return $"{levels.Count} {prefab}, levels {string.Join(" ", levels)}";
}

static void PrintSent(string what)
{
    foreach (var (target, method, parameters) in ZRoutedRpc.instance.m_sent)
        Console.WriteLine($"{what}: peer {target} {method} \"{parameters[0]}\"");
    ZRoutedRpc.instance.m_sent.Clear();
}
