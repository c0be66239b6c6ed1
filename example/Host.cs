// The host's part, as BepInEx and the game play it with the stand-ins in stubs/: the loader
// adds Plugin to a GameObject, the game's menu starts a session, and frames tick Update.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using BepInEx;
using DaltaVio;
using UnityEngine;
using Object = UnityEngine.Object;

public static class Host
{
    public static GameObject PluginObject;

    // A fresh start of the game: whatever was there is gone, then BepInEx loads the mod.
    public static void LoadPlugin(string configFolder)
    {
        foreach (var component in Object.FindObjectsByType<Component>(FindObjectsSortMode.None))
            Object.Destroy(component.gameObject);
        Paths.ConfigPath = configFolder;
        PluginObject = new GameObject("BepInEx_Manager");
        PluginObject.AddComponent<Plugin>();
    }

    // The game's frames, each one sending Update.
    public static void RunFrames(double seconds)
    {
        var end = DateTime.UtcNow.AddSeconds(seconds);
        while (DateTime.UtcNow < end)
        {
            PluginObject.SendMessage("Update");
            Thread.Sleep(20);
        }
    }

    // A session as a server or a client: its net, prefabs, zones, world and events.
    public static void StartSession(bool server)
    {
        ZNet.SetServer(server);
        var main = new GameObject("_GameMain");
        main.AddComponent<ZNet>();
        main.AddComponent<ZNetScene>();
        main.AddComponent<ZoneSystem>();
        WorldGenerator.instance = new WorldGenerator();
        Prefab("TrollFrost", "$enemy_trollfrost", true);
        Prefab("Wolf", "$enemy_wolf", true);
        Prefab("Moose", "$enemy_moose", true);
        Prefab("Fox", "$animal_fox", false);
        var events = main.AddComponent<PersistentEventSystem>();
        events.m_possibleEvents.Add(new PersistentEventSystem.EventInfo { internalName = "jotun_invasion", biomes = Heightmap.Biome.DeepNorth });
        events.m_possibleEvents.Add(new PersistentEventSystem.EventInfo { internalName = "troll_march", biomes = Heightmap.Biome.Mountain });
        main.SendMessage("Start");
    }

    public static GameObject Prefab(string name, string nameToken, bool hostile)
    {
        var prefab = new GameObject(name);
        prefab.SetActive(false);
        prefab.AddComponent<ZNetView>();
        prefab.AddComponent<Character>().m_name = nameToken;
        if (hostile)
            prefab.AddComponent<MonsterAI>();
        ZNetScene.instance.m_prefabs.Add(prefab);
        return prefab;
    }

    public static T Place<T>(string name, Vector3 position) where T : Component, new()
    {
        var gameObject = new GameObject(name);
        gameObject.transform.position = position;
        gameObject.AddComponent<ZNetView>();
        return gameObject.AddComponent<T>();
    }

    // A Talnerel: a dungeon with its theme, whose interior lies high above the given point.
    public static Vector3 Talnerel(Vector3 entrance)
    {
        var interior = entrance + new Vector3(0f, 5000f, 0f);
        Place<DungeonGenerator>("Talnerel", interior).m_themes = Room.Theme.Mistlands;
        return interior;
    }

    public static CreatureSpawner Spawner(Vector3 position, string prefab)
    {
        var spawner = Place<CreatureSpawner>("Spawner_" + prefab, position);
        spawner.m_creaturePrefab = ZNetScene.instance.GetPrefab(prefab);
        spawner.m_maxLevel = 3;
        return spawner;
    }

    public static SpawnArea Area(Vector3 position, params string[] prefabs)
    {
        var area = Place<SpawnArea>("SpawnArea", position);
        foreach (var prefab in prefabs)
            area.m_prefabs.Add(new SpawnArea.SpawnData { m_prefab = ZNetScene.instance.GetPrefab(prefab), m_maxLevel = 3 });
        return area;
    }

    // The levels of the creatures made from a prefab around a point.
    public static List<int> Levels(string prefab, Vector3 near, float radius)
        => Object.FindObjectsByType<Character>(FindObjectsSortMode.None)
            .Where(c => c.gameObject.name == prefab && Utils.DistanceXZ(c.transform.position, near) <= radius)
            .Select(c => c.GetLevel()).ToList();
}
