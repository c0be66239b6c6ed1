// Stand-in for Valheim (assembly_valheim.dll) and its server, which are not to be had here:
// plain replacements with only the members the mod calls. They keep a small world going
// for the mod's patches: zones, global keys, saved objects, events, spawning and the
// routed RPCs of one session, whose network is a list of sent messages.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;
using Object = UnityEngine.Object;
using Random = UnityEngine.Random;

/// <summary>
/// The game's Heightmap is a MonoBehaviour whose Biome enum also has Swamp, BlackForest, Plains,
/// AshLands, Ocean and Mistlands. This stub is a plain class with only four flags, though those
/// keep the game's values (Mountain 4, DeepNorth 64).
/// </summary>
public class Heightmap
{
    [Flags]
    public enum Biome { None = 0, Meadows = 1, Mountain = 4, DeepNorth = 64 }
}

public record struct Vector2s(int x, int y);

public static class Utils
{
    public static float DistanceXZ(Vector3 a, Vector3 b)
        => (float)Math.Sqrt((a.x - b.x) * (a.x - b.x) + (a.z - b.z) * (a.z - b.z));
}

public class Room
{
    [Flags]
    public enum Theme { None = 0, Crypt = 1, Mistlands = 2 }
}

public class DungeonGenerator : MonoBehaviour
{
    public Room.Theme m_themes;
}

// Marks a hostile creature.
public class MonsterAI : MonoBehaviour
{
}

public class Character : MonoBehaviour
{
    public string m_name;
    int m_level = 1;

    public int GetLevel() => m_level;
    public void SetLevel(int level) => m_level = level;

    // Dungeon interiors lie high above the world.
    public static bool InInterior(Vector3 position) => position.y > 3000f;

    // Nearby creatures made from one of these prefabs.
    internal static int CountNear(Vector3 position, float radius, IEnumerable<GameObject> prefabs)
        => Object.FindObjectsByType<Character>(FindObjectsSortMode.None).Count(c =>
            prefabs.Any(p => p.name == c.gameObject.name) && Utils.DistanceXZ(c.transform.position, position) <= radius);

    // Rolls each level above the first with the chance in percent.
    internal static GameObject Create(GameObject prefab, Vector3 position, int maxLevel, Func<float> levelUpChance)
    {
        var creature = Object.Instantiate(prefab, position, Quaternion.Euler(0f, Random.Range(0f, 360f), 0f));
        var level = 1;
        while (level < maxLevel && Random.value * 100f < levelUpChance())
            level++;
        creature.GetComponent<Character>()?.SetLevel(level);
        return creature;
    }
}

public static class ZDOExtraData
{
    public enum ConnectionType { None, Spawned }
}

public class ZDOConnection
{
    public ZDOExtraData.ConnectionType m_type;
    public ZDO m_target;
}

public class ZDO
{
    public Vector3 m_position;
    public string m_prefab;
    ZDOConnection connection;

    public ZDOConnection GetConnection() => connection;
    public void SetConnection(ZDOExtraData.ConnectionType type, ZDO target)
        => connection = new ZDOConnection { m_type = type, m_target = target };
}

// The saved objects of the world: they stay when their GameObjects are gone.
public class ZDOMan
{
    public static ZDOMan instance;
    public readonly List<ZDO> m_objects = new List<ZDO>();
}

public class ZNetView : MonoBehaviour
{
    ZDO m_zdo;

    void Awake()
    {
        m_zdo = new ZDO { m_position = transform.position, m_prefab = gameObject.name };
        ZDOMan.instance.m_objects.Add(m_zdo);
    }

    // A ghost is created only to be saved; here every ZDO outlives its object already.
    public static void StartGhostInit() { }
    public static void FinishGhostInit() { }

    public ZDO GetZDO() => m_zdo;
}

public class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance;
    public List<GameObject> m_prefabs = new List<GameObject>();

    void Awake() => instance = this;

    public GameObject GetPrefab(string name) => m_prefabs.Find(p => p.name == name);
}

public class ZNetPeer
{
    public long m_uid;
}

public class ZNet : MonoBehaviour
{
    public static ZNet instance;
    static bool isServer = true;

    // As the game's menu does before the session's ZNet wakes.
    public static void SetServer(bool server) => isServer = server;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Awake()
    {
        instance = this;
        ZDOMan.instance = new ZDOMan();
        ZRoutedRpc.instance = new ZRoutedRpc(isServer);
    }

    public bool IsServer() => isServer;

    // A client's first peer is its server.
    public ZNetPeer GetServerPeer() => isServer ? null : ZRoutedRpc.instance.m_peers.FirstOrDefault();
}

public class ZRoutedRpc
{
    public static ZRoutedRpc instance;
    public readonly long m_id = DateTime.UtcNow.Ticks;
    public readonly List<ZNetPeer> m_peers = new List<ZNetPeer>();
    // What went out to other peers: the network of this stand-in.
    public readonly List<(long target, string method, object[] parameters)> m_sent =
        new List<(long, string, object[])>();
    public Action<long> m_onNewPeer;
    readonly bool server;
    readonly Dictionary<string, Action<long, object[]>> handlers = new Dictionary<string, Action<long, object[]>>();

    public ZRoutedRpc(bool server) => this.server = server;

    public void Register<T>(string name, Action<long, T> handler)
        => handlers[name] = (sender, parameters) => handler(sender, (T)parameters[0]);

    public void AddPeer(ZNetPeer peer)
    {
        m_peers.Add(peer);
        if (server)
            m_onNewPeer?.Invoke(peer.m_uid);
    }

    // 0 is everybody, this peer included.
    public void InvokeRoutedRPC(long targetPeerID, string methodName, params object[] parameters)
    {
        if (targetPeerID != m_id)
            m_sent.Add((targetPeerID, methodName, parameters));
        if (targetPeerID == m_id || targetPeerID == 0L)
            HandleRoutedRPC(m_id, methodName, parameters);
    }

    // A message from a peer arrives.
    public void HandleRoutedRPC(long sender, string methodName, params object[] parameters)
    {
        if (handlers.TryGetValue(methodName, out var handler))
            handler(sender, parameters);
    }
}

public class ZoneSystem : MonoBehaviour
{
    public static ZoneSystem instance;
    readonly Dictionary<string, string> globalKeys = new Dictionary<string, string>();

    void Awake() => instance = this;

    public static Vector2s GetZone(Vector3 point)
        => new Vector2s((int)Math.Floor((point.x + 32f) / 64f), (int)Math.Floor((point.z + 32f) / 64f));

    // "name value"
    public void SetGlobalKey(string line)
    {
        var parts = line.Split(new[] { ' ' }, 2);
        globalKeys[parts[0].ToLowerInvariant()] = parts.Length > 1 ? parts[1] : "";
    }

    public bool GetGlobalKey(string name, out string value) => globalKeys.TryGetValue(name.ToLowerInvariant(), out value);

    // No colliders here, so no floor is found.
    public bool FindFloor(Vector3 p, out float height)
    {
        height = 0f;
        return false;
    }
}

// A plain world: the host chooses its ground height; the far north is the Deep North.
public class WorldGenerator
{
    public static WorldGenerator instance;
    public Func<float, float, float> m_height = (x, z) => 40f;

    public float GetHeight(float wx, float wy) => m_height(wx, wy);

    public Vector3 GetNormal(float wx, float wy, float step)
    {
        var dx = (GetHeight(wx - step, wy) - GetHeight(wx + step, wy)) / (2f * step);
        var dz = (GetHeight(wx, wy - step) - GetHeight(wx, wy + step)) / (2f * step);
        var length = (float)Math.Sqrt(dx * dx + 1f + dz * dz);
        return new Vector3(dx / length, 1f / length, dz / length);
    }

    public Heightmap.Biome GetBiome(Vector3 point) => point.z >= 4000f ? Heightmap.Biome.DeepNorth : Heightmap.Biome.Meadows;
}

public class PersistentEventSystem : MonoBehaviour
{
    public class EventInfo
    {
        public string internalName;
        public Heightmap.Biome biomes;
    }

    public class ActiveEvent
    {
        public int eventId;
        public Vector3 position;
    }

    public class SyncedList<T>
    {
        public List<T> list = new List<T>();
    }

    const float EventRadius = 100f;
    public static PersistentEventSystem instance;
    public List<EventInfo> m_possibleEvents = new List<EventInfo>();
    public SyncedList<ActiveEvent> m_activePersistentEvents = new SyncedList<ActiveEvent>();

    void Awake() => instance = this;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Start()
    {
    }

    public EventInfo GetEventInfo(int id) => m_possibleEvents[id];

    // Only the server starts an event, and not where one is active already.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RPC_RequestStartEvent(long sender, int sourceEventId, Vector3 position)
    {
        if (ZNet.instance.IsServer() && GetActiveEvent(position) == null)
            m_activePersistentEvents.list.Add(new ActiveEvent { eventId = sourceEventId, position = position });
    }

    public ActiveEvent GetActiveEvent(Vector3 position)
        => m_activePersistentEvents.list.FirstOrDefault(e => Utils.DistanceXZ(e.position, position) <= EventRadius);
}

public class SpawnSystem : MonoBehaviour
{
    public class SpawnData
    {
        public string m_name = "";
        public GameObject m_prefab;
        public Heightmap.Biome m_biome;
        public string m_requiredPersistentEvent = "";
        public float m_spawnInterval = 100f;
        public int m_maxSpawned = 1;
        public int m_groupSizeMin = 1;
        public int m_groupSizeMax = 1;
        public int m_maxLevel = 1;
        public float m_levelUpChance = 10f;
    }

    const float SpawnRadius = 40f;
    public List<SpawnData> m_spawnLists = new List<SpawnData>();
    readonly Dictionary<SpawnData, DateTime> lastSpawn = new Dictionary<SpawnData, DateTime>();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateSpawnList(List<SpawnData> spawners, DateTime currentTime, bool eventSpawners)
    {
        var position = transform.position;
        foreach (var critter in spawners)
        {
            if (lastSpawn.TryGetValue(critter, out var last) && (currentTime - last).TotalSeconds < critter.m_spawnInterval)
                continue;
            lastSpawn[critter] = currentTime;
            if ((WorldGenerator.instance.GetBiome(position) & critter.m_biome) == 0
                || (!string.IsNullOrEmpty(critter.m_requiredPersistentEvent) && !IsEventActive(critter.m_requiredPersistentEvent, position)))
                continue;
            var room = critter.m_maxSpawned - Character.CountNear(position, SpawnRadius, new[] { critter.m_prefab });
            var group = Math.Min(room, Random.Range(critter.m_groupSizeMin, critter.m_groupSizeMax + 1));
            for (var i = 0; i < group; i++)
            {
                var offset = Random.insideUnitCircle * SpawnRadius * 0.5f;
                Spawn(critter, position + new Vector3(offset.x, 0f, offset.y), eventSpawners);
            }
        }
    }

    static bool IsEventActive(string name, Vector3 position)
    {
        var events = PersistentEventSystem.instance;
        var active = events?.GetActiveEvent(position);
        return active != null && events.GetEventInfo(active.eventId).internalName == name;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Spawn(SpawnData critter, Vector3 spawnPoint, bool eventSpawner)
        => Character.Create(critter.m_prefab, spawnPoint, critter.m_maxLevel,
            () => GetLevelUpChance(spawnPoint, critter.m_levelUpChance));

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static float GetLevelUpChance(Vector3 position, float levelUpChance) => levelUpChance;
}

public class SpawnArea : MonoBehaviour
{
    public class SpawnData
    {
        public GameObject m_prefab;
        public int m_maxLevel = 1;
    }

    const float NearRadius = 20f;
    public List<SpawnData> m_prefabs = new List<SpawnData>();
    public int m_maxNear = 3;
    public int m_maxTotal = 20;
    public float m_levelupChance = 15f;

    // Spawns one of its prefabs while fewer than m_maxNear are near and fewer than m_maxTotal in all.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool SpawnOne()
    {
        var prefabs = m_prefabs.Select(d => d.m_prefab).ToList();
        var position = transform.position;
        if (m_prefabs.Count == 0 || Character.CountNear(position, NearRadius, prefabs) >= m_maxNear
            || Character.CountNear(position, float.MaxValue, prefabs) >= m_maxTotal)
            return false;
        var data = m_prefabs[Random.Range(0, m_prefabs.Count)];
        var offset = Random.insideUnitCircle * NearRadius * 0.5f;
        Character.Create(data.m_prefab, position + new Vector3(offset.x, 0f, offset.y), data.m_maxLevel, GetLevelUpChance);
        return true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    float GetLevelUpChance() => m_levelupChance;
}

public class CreatureSpawner : MonoBehaviour
{
    public GameObject m_creaturePrefab;
    public int m_maxLevel = 1;
    public float m_levelupChance = 10f;
    ZNetView m_nview;

    void Awake() => m_nview = GetComponent<ZNetView>();

    // Creates its creature and connects its own ZDO to it, so a later spawn is a respawn.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public ZNetView Spawn()
    {
        var position = transform.position;
        var creature = Character.Create(m_creaturePrefab, position, m_maxLevel,
            () => SpawnSystem.GetLevelUpChance(position, m_levelupChance));
        var view = creature.GetComponent<ZNetView>();
        m_nview.GetZDO().SetConnection(ZDOExtraData.ConnectionType.Spawned, view.GetZDO());
        return view;
    }
}
