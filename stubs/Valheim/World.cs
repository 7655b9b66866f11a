// Stand-in for the game (Valheim): network objects (ZDO), the scene and databases, terrain, global keys, weather, spawning and events.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using static System.Runtime.CompilerServices.MethodImplOptions;
using UnityEngine;
using Object = UnityEngine.Object;
using Random = UnityEngine.Random;

public struct Vector2i : IEquatable<Vector2i>
{
    public int x;
    public int y;

    public Vector2i(int x, int y)
    {
        this.x = x;
        this.y = y;
    }

    public bool Equals(Vector2i o) => x == o.x && y == o.y;
    public override bool Equals(object obj) => obj is Vector2i o && Equals(o);
    public override int GetHashCode() => x * 73856093 ^ y * 19349663;
    public static bool operator ==(Vector2i a, Vector2i b) => a.Equals(b);
    public static bool operator !=(Vector2i a, Vector2i b) => !a.Equals(b);
    public override string ToString() => "(" + x + ", " + y + ")";
}

// The network record of one object: id, owner, prefab and position.
public class ZDO
{
    /// <summary>
    /// Holds only id, owner, prefab and position in this stub, while the game's ZDO also stores
    /// typed values (floats, ints, strings and more) set and read by key.
    /// </summary>
    public ZDOID m_uid;
    public int m_prefab;
    private long m_owner;
    private Vector3 m_position;
    private Vector2i m_sector;

    internal ZDO(ZDOID uid, int prefab, long owner, Vector3 pos)
    {
        m_uid = uid;
        m_prefab = prefab;
        m_owner = owner;
        m_position = pos;
        m_sector = ZDOMan.GetSector(pos);
    }

    public bool IsOwner() => ZDOMan.instance != null && m_owner == ZDOMan.instance.GetMyID();
    public long GetOwner() => m_owner;
    public void SetOwner(long uid) => m_owner = uid;
    public Vector3 GetPosition() => m_position;
    public Vector2i GetSectorIndex() => m_sector;

    // Moves the record, and between sectors when it crosses one.
    public void SetPosition(Vector3 pos)
    {
        m_position = pos;
        Vector2i sector = ZDOMan.GetSector(pos);
        if (sector != m_sector && ZDOMan.instance != null && ZDOMan.instance.GetZDO(m_uid) == this)
        {
            ZDOMan.instance.RemoveFromSector(this, m_sector);
            ZDOMan.instance.AddToSector(this, sector);
        }
        m_sector = sector;
    }
}

public class ZDOMan
{
    public const float c_sectorSize = 64f;
    public static ZDOMan instance;

    private readonly long m_sessionID;
    private uint m_nextUid = 1;
    private readonly Dictionary<ZDOID, ZDO> m_objectsByID = new Dictionary<ZDOID, ZDO>();
    private readonly Dictionary<Vector2i, List<ZDO>> m_objectsBySector = new Dictionary<Vector2i, List<ZDO>>();

    public ZDOMan(long sessionID)
    {
        m_sessionID = sessionID;
    }

    public long GetMyID() => m_sessionID;
    public static long GetSessionID() => instance != null ? instance.m_sessionID : 0L;
    public int NrOfObjects() => m_objectsByID.Count;
    public ZDO GetZDO(ZDOID id) => !id.IsNone() && m_objectsByID.TryGetValue(id, out ZDO zdo) ? zdo : null;

    public static Vector2i GetSector(Vector3 pos)
        => new Vector2i(Mathf.FloorToInt((pos.x + c_sectorSize / 2f) / c_sectorSize), Mathf.FloorToInt((pos.z + c_sectorSize / 2f) / c_sectorSize));

    public ZDO CreateNewZDO(Vector3 pos, int prefabHash) => CreateZDO(new ZDOID(m_sessionID, m_nextUid++), pos, prefabHash, m_sessionID);

    // A record for an object another machine owns, or a new one of ours.
    public ZDO CreateZDO(ZDOID uid, Vector3 pos, int prefabHash, long owner)
    {
        var zdo = new ZDO(uid, prefabHash, owner, pos);
        m_objectsByID[uid] = zdo;
        AddToSector(zdo, zdo.GetSectorIndex());
        return zdo;
    }

    public void DestroyZDO(ZDO zdo)
    {
        if (zdo != null && m_objectsByID.TryGetValue(zdo.m_uid, out ZDO known) && known == zdo)
        {
            m_objectsByID.Remove(zdo.m_uid);
            RemoveFromSector(zdo, zdo.GetSectorIndex());
        }
    }

    public void AddToSector(ZDO zdo, Vector2i sector)
    {
        if (!m_objectsBySector.TryGetValue(sector, out List<ZDO> list))
        {
            m_objectsBySector[sector] = list = new List<ZDO>();
        }
        if (!list.Contains(zdo))
        {
            list.Add(zdo);
        }
    }

    public void RemoveFromSector(ZDO zdo, Vector2i sector)
    {
        if (m_objectsBySector.TryGetValue(sector, out List<ZDO> list) && list.Remove(zdo) && list.Count == 0)
        {
            m_objectsBySector.Remove(sector);
        }
    }
}

// Ties a game object to its ZDO (a new one of ours, or the one set up before Instantiate).
public class ZNetView : MonoBehaviour
{
    internal static ZDO s_initZDO;
    private ZDO m_zdo;

    private void Awake()
    {
        ZDO init = s_initZDO;
        s_initZDO = null;
        if (ZDOMan.instance == null)
        {
            return;
        }
        m_zdo = init ?? ZDOMan.instance.CreateNewZDO(transform.position, GetPrefabName(gameObject).GetStableHashCode());
        ZNetScene.instance?.AddInstance(m_zdo, this);
    }

    private void OnDestroy()
    {
        if (m_zdo == null)
        {
            return;
        }
        ZNetScene.instance?.RemoveInstance(m_zdo);
        if (m_zdo.IsOwner())
        {
            ZDOMan.instance?.DestroyZDO(m_zdo);
        }
        m_zdo = null;
    }

    public static string GetPrefabName(GameObject go) => go.name.Replace("(Clone)", "");

    public bool IsValid() => m_zdo != null && ZDOMan.instance != null && ZDOMan.instance.GetZDO(m_zdo.m_uid) == m_zdo;
    public ZDO GetZDO() => m_zdo;
    public bool IsOwner() => m_zdo != null && m_zdo.IsOwner();
    public void ClaimOwnership() => m_zdo?.SetOwner(ZDOMan.GetSessionID());

    public void Destroy() => ZNetScene.instance?.Destroy(gameObject);

    internal ZDO Detach()
    {
        ZDO zdo = m_zdo;
        m_zdo = null;
        return zdo;
    }
}

// The networked prefabs and the live objects of each ZDO.
public class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance;

    public List<GameObject> m_prefabs = new List<GameObject>();
    private readonly Dictionary<int, GameObject> m_namedPrefabs = new Dictionary<int, GameObject>();
    private readonly Dictionary<ZDO, ZNetView> m_instances = new Dictionary<ZDO, ZNetView>();

    // The prefab list is filled before this runs; it only builds the lookup.
    [MethodImpl(NoInlining)]
    public void Awake()
    {
        m_namedPrefabs.Clear();
        foreach (GameObject prefab in m_prefabs)
        {
            if (prefab != null)
            {
                m_namedPrefabs[prefab.name.GetStableHashCode()] = prefab;
            }
        }
        instance = this;
    }

    // Prefabs added to the list after Awake are still found.
    public GameObject GetPrefab(string name) => GetPrefab(name?.GetStableHashCode() ?? 0);

    public GameObject GetPrefab(int hash) => m_namedPrefabs.TryGetValue(hash, out GameObject prefab) && prefab != null ? prefab
        : m_prefabs.FirstOrDefault(p => p != null && p.name.GetStableHashCode() == hash);

    // Removes the object and its ZDO.
    public void Destroy(GameObject go)
    {
        if (go == null)
        {
            return;
        }
        ZNetView view = go.GetComponent<ZNetView>();
        ZDO zdo = view != null ? view.Detach() : null;
        if (zdo != null)
        {
            m_instances.Remove(zdo);
            // Only the owner removes the record; another machine's object just loses its local copy.
            if (zdo.IsOwner()) ZDOMan.instance?.DestroyZDO(zdo);
        }
        Object.Destroy(go);
    }

    public GameObject FindInstance(ZDOID id) => m_instances.FirstOrDefault(kv => kv.Key.m_uid == id && kv.Value != null).Value?.gameObject;
    internal void AddInstance(ZDO zdo, ZNetView view) => m_instances[zdo] = view;
    internal void RemoveInstance(ZDO zdo) => m_instances.Remove(zdo);

    // Owners write their object's place into the ZDO; other objects follow their ZDO.
    private void Update()
    {
        // Every instance's position is synced here in this stub, while in the game each object's
        // own ZSyncTransform component does this.
        foreach (KeyValuePair<ZDO, ZNetView> kv in m_instances.ToArray())
        {
            if (kv.Value == null)
            {
                m_instances.Remove(kv.Key);
            }
            else if (kv.Key.IsOwner())
            {
                kv.Key.SetPosition(kv.Value.transform.position);
            }
            else
            {
                kv.Value.transform.position = kv.Key.GetPosition();
            }
        }
    }

    // A remote player shown here as a non-owned Player object.
    public void SyncPlayerProxy(ZDOID id, string name, Vector3 pos)
    {
        if (id.IsNone() || ZDOMan.instance == null || (Player.m_localPlayer != null && Player.m_localPlayer.GetZDOID() == id))
        {
            return;
        }
        ZDO zdo = ZDOMan.instance.GetZDO(id) ?? ZDOMan.instance.CreateZDO(id, pos, "Player".GetStableHashCode(), id.UserID);
        zdo.SetPosition(pos);
        GameObject go = FindInstance(id);
        GameObject prefab = GetPrefab("Player");
        if (go == null && prefab != null)
        {
            ZNetView.s_initZDO = zdo;
            go = Object.Instantiate(prefab, pos, Quaternion.identity);
        }
        go?.GetComponent<Player>()?.SetPlayerName(name);
    }

    // Client: proxies for the players in the server's list; the others go.
    public void SyncPlayerProxies(List<ZNet.PlayerInfo> players)
    {
        var keep = new HashSet<ZDOID>();
        foreach (ZNet.PlayerInfo p in players)
        {
            if (p.m_publicPosition || FindInstance(p.m_characterID) != null)
            {
                keep.Add(p.m_characterID);
                if (p.m_publicPosition)
                {
                    SyncPlayerProxy(p.m_characterID, p.m_name, p.m_position);
                }
            }
        }
        foreach (Player proxy in Player.GetAllPlayers().ToArray())
        {
            if (proxy != Player.m_localPlayer && !keep.Contains(proxy.GetZDOID()))
            {
                Destroy(proxy.gameObject);
            }
        }
    }

    public void RemovePlayerProxy(ZDOID id)
    {
        GameObject go = id.IsNone() ? null : FindInstance(id);
        if (go != null && go.GetComponent<Player>() != Player.m_localPlayer)
        {
            Destroy(go);
        }
    }
}

// Items and status effects of the game.
public class ObjectDB : MonoBehaviour
{
    public static ObjectDB instance;

    public List<GameObject> m_items = new List<GameObject>();
    public List<StatusEffect> m_StatusEffects = new List<StatusEffect>();
    private readonly Dictionary<int, GameObject> m_itemByHash = new Dictionary<int, GameObject>();

    // The lists are filled before this runs; it only builds the lookup.
    [MethodImpl(NoInlining)]
    public void Awake()
    {
        m_itemByHash.Clear();
        foreach (GameObject item in m_items)
        {
            if (item != null)
            {
                m_itemByHash[item.name.GetStableHashCode()] = item;
            }
        }
        instance = this;
    }

    public GameObject GetItemPrefab(string name) => GetItemPrefab(name?.GetStableHashCode() ?? 0);

    public GameObject GetItemPrefab(int hash) => m_itemByHash.TryGetValue(hash, out GameObject item) && item != null ? item
        : m_items.FirstOrDefault(i => i != null && i.name.GetStableHashCode() == hash);

    public StatusEffect GetStatusEffect(int nameHash) => m_StatusEffects.FirstOrDefault(se => se != null && se.NameHash() == nameHash);
}

// Global keys of the world (lower case), kept by the server.
public class ZoneSystem : MonoBehaviour
{
    public static ZoneSystem instance;
    private readonly HashSet<string> m_globalKeys = new HashSet<string>(StringComparer.Ordinal);

    private void Awake()
    {
        instance = this;
    }

    private static string Norm(string key) => (key ?? "").Trim().ToLowerInvariant();

    public void SetGlobalKey(string name)
    {
        if (Norm(name).Length > 0)
        {
            m_globalKeys.Add(Norm(name));
        }
        KeysChanged();
    }

    public void RemoveGlobalKey(string name)
    {
        m_globalKeys.Remove(Norm(name));
        KeysChanged();
    }

    public bool GetGlobalKey(string name) => m_globalKeys.Contains(Norm(name));
    public List<string> GetGlobalKeys() => m_globalKeys.OrderBy(k => k, StringComparer.Ordinal).ToList();

    // Client: the server's keys replace ours.
    internal void SetGlobalKeys(List<string> keys)
    {
        m_globalKeys.Clear();
        keys.ForEach(k => m_globalKeys.Add(Norm(k)));
        KeysChanged();
    }

    // "nomap" turns the map off.
    private void KeysChanged() => Game.m_noMap = m_globalKeys.Contains("nomap");
}

public class Heightmap
{
    [Flags]
    public enum Biome
    {
        None = 0,
        Meadows = 1,
        Swamp = 2,
        Mountain = 4,
        BlackForest = 8,
        Plains = 16,
        AshLands = 32,
        DeepNorth = 64,
        Ocean = 256,
        Mistlands = 512,
    }
}

// Terrain height and biome from smooth functions of the position.
public class WorldGenerator
{
    public const float waterLevel = 30f;
    public const float worldSize = 10000f;
    public static WorldGenerator instance;

    /// <summary>
    /// The heights here are fixed functions with no world seed, while the game builds its terrain
    /// from seeded noise, so each of its worlds differs.
    /// </summary>
    public float GetHeight(float wx, float wz)
    {
        float d = Mathf.Sqrt(wx * wx + wz * wz);
        if (d > worldSize)
        {
            return waterLevel - 40f;
        }
        float h = 32f + 6f * Mathf.Sin(wx * 0.021f) * Mathf.Cos(wz * 0.017f) + 3f * Mathf.Sin((wx + wz) * 0.05f);
        return h + Mathf.Clamp((d - 1000f) * 0.01f, 0f, 60f);
    }

    // Rings out from the centre: meadows, black forest, mountains, plains, then the far north and south.
    public Heightmap.Biome GetBiome(Vector3 p)
    {
        float d = Mathf.Sqrt(p.x * p.x + p.z * p.z);
        return d > worldSize ? Heightmap.Biome.Ocean : d < 1000f ? Heightmap.Biome.Meadows : d < 3000f ? Heightmap.Biome.BlackForest
            : d < 5000f ? Heightmap.Biome.Mountain : d < 7000f ? Heightmap.Biome.Plains : p.z < 0f ? Heightmap.Biome.AshLands : Heightmap.Biome.DeepNorth;
    }
}

public class EnvSetup
{
    public string m_name = "";
    public bool m_isWet;
    public bool m_isCold;
    public bool m_isColdAtNight;
    public bool m_isFreezing;
    public float m_windMin;
    public float m_windMax = 0.5f;
}

// Day cycle from the net time, weather, wind, and the debug overrides the admin tools set.
public class EnvMan : MonoBehaviour
{
    public static EnvMan instance;

    public List<EnvSetup> m_environments = new List<EnvSetup>();
    public List<string> m_weatherCycle = new List<string>();
    public float m_dayLengthSec = 1200f;
    public float m_environmentDuration = 666f;
    public bool m_debugTimeOfDay;
    public float m_debugTime = 0.5f;
    public string m_debugEnv = "";
    public bool m_debugWind;
    public float m_debugWindAngle;
    public float m_debugWindIntensity = 1f;

    private void Awake()
    {
        instance = this;
    }

    private double Now() => ZNet.instance != null ? ZNet.instance.GetTimeSeconds() : 0.0;

    // 0 = midnight, 0.25 = morning, 0.5 = noon.
    public float GetDayFraction() => m_debugTimeOfDay ? m_debugTime : (float)(Now() % m_dayLengthSec / m_dayLengthSec);

    public bool IsDay() => GetDayFraction() >= 0.25f && GetDayFraction() <= 0.75f;
    public bool IsNight() => !IsDay();
    public EnvSetup GetEnv(string name) => m_environments.Find(e => e != null && e.m_name == name);

    // The debug environment, else one forced by an event around the player, else the weather cycle.
    public EnvSetup GetCurrentEnvironment()
    {
        EnvSetup env = string.IsNullOrEmpty(m_debugEnv) ? null : GetEnv(m_debugEnv);
        RandomEvent ev = RandEventSystem.instance != null ? RandEventSystem.instance.GetCurrentRandomEvent() : null;
        Player p = Player.m_localPlayer;
        if (env == null && ev != null && p != null && !string.IsNullOrEmpty(ev.m_forceEnvironment)
            && Vector3.Distance(p.transform.position, ev.m_pos) <= ev.m_eventRange)
        {
            env = GetEnv(ev.m_forceEnvironment);
        }
        if (env == null && m_weatherCycle.Count > 0)
        {
            long slot = (long)(Now() / m_environmentDuration);
            env = GetEnv(m_weatherCycle[(int)(slot % m_weatherCycle.Count)]);
        }
        return env ?? (m_environments.Count > 0 ? m_environments[0] : null);
    }

    public void SetDebugWind(float angle, float intensity)
    {
        m_debugWind = true;
        m_debugWindAngle = angle;
        m_debugWindIntensity = Mathf.Clamp01(intensity);
    }

    public void ResetDebugWind() => m_debugWind = false;

    // Compass degrees (0 = north); the strength swings between the weather's limits.
    public float GetWindAngle() => m_debugWind ? m_debugWindAngle : (float)(Now() * 0.01 % 360.0);
    public float GetWindIntensity() => m_debugWind ? m_debugWindIntensity
        : Mathf.Lerp(GetCurrentEnvironment()?.m_windMin ?? 0f, GetCurrentEnvironment()?.m_windMax ?? 0f, 0.5f + 0.5f * (float)Math.Sin(Now() * 0.003));

    // The server's clock jumps to the next morning (a quarter into the day).
    public void SkipToMorning()
    {
        double morning = Math.Floor(Now() / m_dayLengthSec) * m_dayLengthSec + m_dayLengthSec * 0.25;
        ZNet.instance?.SetNetTime(morning > Now() ? morning : morning + m_dayLengthSec);
    }
}

// Natural spawning around the local player, every m_spawnInterval seconds, unless m_nospawn.
public class SpawnSystem : MonoBehaviour
{
    public class SpawnData
    {
        public string m_name = "";
        public bool m_enabled = true;
        public GameObject m_prefab;
        public Heightmap.Biome m_biome = Heightmap.Biome.Meadows;
        public int m_maxSpawned = 1;
        public int m_minLevel = 1;
        public int m_maxLevel = 1;
        public bool m_spawnAtDay = true;
        public bool m_spawnAtNight = true;
        public float m_spawnDistance = 40f;
    }

    public static bool m_nospawn;

    public List<SpawnData> m_spawners = new List<SpawnData>();
    public float m_spawnInterval = 30f;
    private float m_timer;
    private readonly List<KeyValuePair<SpawnData, Character>> m_spawned = new List<KeyValuePair<SpawnData, Character>>();

    /// <summary>
    /// One timer and one spawn ring around the local player drive all spawning here, while the game
    /// places a SpawnSystem in each zone and also rolls a spawn chance for each entry.
    /// </summary>
    private void Update()
    {
        m_timer += Time.deltaTime;
        if (m_timer < m_spawnInterval)
        {
            return;
        }
        m_timer = 0f;
        Player p = Player.m_localPlayer;
        if (m_nospawn || p == null)
        {
            return;
        }
        m_spawned.RemoveAll(kv => kv.Value == null);
        Vector3 pos = p.transform.position;
        Heightmap.Biome biome = WorldGenerator.instance != null ? WorldGenerator.instance.GetBiome(pos) : Heightmap.Biome.Meadows;
        bool day = EnvMan.instance == null || EnvMan.instance.IsDay();
        foreach (SpawnData d in m_spawners)
        {
            if (!d.m_enabled || d.m_prefab == null || (d.m_biome & biome) == 0 || !(day ? d.m_spawnAtDay : d.m_spawnAtNight)
                || m_spawned.Count(kv => kv.Key == d) >= d.m_maxSpawned)
            {
                continue;
            }
            float a = Random.Range(0f, Mathf.PI * 2f);
            Vector3 at = GameWorld.Ground(pos + new Vector3(Mathf.Cos(a), 0f, Mathf.Sin(a)) * d.m_spawnDistance);
            Character c = Object.Instantiate(d.m_prefab, at, Quaternion.identity).GetComponent<Character>();
            if (c != null)
            {
                c.SetLevel(Random.Range(d.m_minLevel, d.m_maxLevel + 1));
                m_spawned.Add(new KeyValuePair<SpawnData, Character>(d, c));
            }
        }
    }
}

public class RandomEvent
{
    public string m_name = "";
    public bool m_enabled = true;
    public bool m_random = true;
    public float m_duration = 60f;
    public float m_eventRange = 96f;
    public bool m_nearBaseOnly = true;
    public Heightmap.Biome m_biome = Heightmap.Biome.Meadows;
    public List<string> m_requiredGlobalKeys = new List<string>();
    public string m_startMessage = "";
    public string m_endMessage = "";
    public string m_forceEnvironment = "";
    public List<SpawnSystem.SpawnData> m_spawn = new List<SpawnSystem.SpawnData>();
    public Vector3 m_pos;
    public float m_time;

    // The running copy of an event (the lists are shared and never changed).
    public RandomEvent Clone() => (RandomEvent)MemberwiseClone();
}

// One running event at a time: it spawns its creatures around its position and ends after its duration.
public class RandEventSystem : MonoBehaviour
{
    public static RandEventSystem instance;

    public List<RandomEvent> m_events = new List<RandomEvent>();
    public float m_spawnRadius = 15f;
    private RandomEvent m_randomEvent;

    private void Awake()
    {
        instance = this;
    }

    public RandomEvent GetEvent(string name) => m_events.Find(e => e != null && e.m_name == name);
    public bool HaveEvent(string name) => GetEvent(name) != null;
    public RandomEvent GetCurrentRandomEvent() => m_randomEvent;

    public void SetRandomEventByName(string name, Vector3 pos)
    {
        RandomEvent ev = GetEvent(name);
        if (ev != null)
        {
            SetRandomEvent(ev, pos);
        }
    }

    // A random enabled event whose keys are met, at a random player's position.
    public void StartRandomEvent()
    {
        // m_biome and m_nearBaseOnly are not checked here, while the game only picks players who
        // stand in the event's biome and, for near-base events, near a player base.
        List<RandomEvent> candidates = m_events.FindAll(e => e != null && e.m_enabled && e.m_random && HaveGlobalKeys(e));
        var positions = new List<Vector3>();
        if (Player.m_localPlayer != null)
        {
            positions.Add(Player.m_localPlayer.transform.position);
        }
        ZNet.instance?.GetPeers().ForEach(peer =>
        {
            if (peer.m_refPos != Vector3.zero)
            {
                positions.Add(peer.m_refPos);
            }
        });
        if (candidates.Count > 0 && positions.Count > 0)
        {
            SetRandomEvent(candidates[Random.Range(0, candidates.Count)], positions[Random.Range(0, positions.Count)]);
        }
    }

    public bool HaveGlobalKeys(RandomEvent ev)
    {
        return ev.m_requiredGlobalKeys.All(k => ZoneSystem.instance != null && ZoneSystem.instance.GetGlobalKey(k));
    }

    public void ResetRandomEvent()
    {
        if (m_randomEvent != null)
        {
            ShowMessage(m_randomEvent, m_randomEvent.m_endMessage);
            m_randomEvent = null;
        }
    }

    private void SetRandomEvent(RandomEvent template, Vector3 pos)
    {
        ResetRandomEvent();
        m_randomEvent = template.Clone();
        m_randomEvent.m_pos = pos;
        m_randomEvent.m_time = 0f;
        // The stub spawns every creature of the event at once when it starts, while the game
        // spawns an event's creatures over the course of the event.
        foreach (SpawnSystem.SpawnData s in m_randomEvent.m_spawn)
        {
            for (int i = 0; s.m_prefab != null && i < Mathf.Max(1, s.m_maxSpawned); i++)
            {
                Vector2 o = Random.insideUnitCircle * m_spawnRadius;
                GameObject go = Object.Instantiate(s.m_prefab, GameWorld.Ground(pos + new Vector3(o.x, 0f, o.y)), Quaternion.identity);
                go.GetComponent<Character>()?.SetLevel(Random.Range(s.m_minLevel, s.m_maxLevel + 1));
                go.GetComponent<BaseAI>()?.SetAggravated(true, BaseAI.AggravatedReason.Damage);
            }
        }
        ShowMessage(m_randomEvent, m_randomEvent.m_startMessage);
    }

    // Client: the server's running event.
    internal void SetEventFromServer(string name, Vector3 pos, float time)
    {
        if (string.IsNullOrEmpty(name))
        {
            ResetRandomEvent();
            return;
        }
        if (m_randomEvent == null || m_randomEvent.m_name != name)
        {
            RandomEvent ev = GetEvent(name);
            if (ev == null)
            {
                return;
            }
            m_randomEvent = ev.Clone();
            m_randomEvent.m_pos = pos;
            ShowMessage(m_randomEvent, m_randomEvent.m_startMessage);
        }
        m_randomEvent.m_pos = pos;
        m_randomEvent.m_time = time;
    }

    private static void ShowMessage(RandomEvent ev, string msg)
    {
        Player p = Player.m_localPlayer;
        if (p != null && !string.IsNullOrEmpty(msg) && Vector3.Distance(p.transform.position, ev.m_pos) <= ev.m_eventRange)
        {
            p.Message(MessageHud.MessageType.Center, msg);
        }
    }

    private void Update()
    {
        if (m_randomEvent == null)
        {
            return;
        }
        m_randomEvent.m_time += Time.deltaTime;
        if (ZNet.instance != null && ZNet.instance.IsServer() && m_randomEvent.m_time >= m_randomEvent.m_duration)
        {
            ResetRandomEvent();
        }
    }
}

public class Game : MonoBehaviour
{
    public static Game instance;
    public static bool m_noMap;
    public Vector3 m_spawnPoint;

    private void Awake()
    {
        instance = this;
    }

    public Vector3 GetSpawnPoint() => m_spawnPoint;
}

// The title screen: the first game object to wake.
public class FejdStartup : MonoBehaviour
{
    public static FejdStartup instance;

    /// <summary>
    /// Only records the instance in this stub, while the game's title screen sets up its menus and
    /// settings when it wakes.
    /// </summary>
    [MethodImpl(NoInlining)]
    public void Awake()
    {
        instance = this;
    }
}

// A built piece, such as a workbench.
public class Piece : MonoBehaviour
{
    public string m_name = "";
    public string m_description = "";
}

// A dead player's marker; the items it holds are its child item drops.
public class TombStone : MonoBehaviour
{
    public string m_text = "";

    /// <summary>
    /// The game keeps a tombstone's items in the tombstone's container inventory, while this stub
    /// drops them as item drops parented to the marker.
    /// </summary>
    public static TombStone Create(Vector3 pos, string owner, IEnumerable<ItemDrop.ItemData> items)
    {
        GameObject prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab("Player_tombstone") : null;
        if (prefab == null)
        {
            return null;
        }
        TombStone tomb = Object.Instantiate(prefab, pos, Quaternion.identity).GetComponent<TombStone>();
        tomb.m_text = owner;
        foreach (ItemDrop.ItemData item in items)
        {
            ItemDrop drop = ItemDrop.DropItem(item, item.m_stack, pos + Vector3.up * 0.5f, Quaternion.identity);
            drop?.transform.SetParent(tomb.transform);
        }
        return tomb;
    }
}

// A fish in the water; a bird circling overhead.
public class Fish : MonoBehaviour
{
}

public class RandomFlyingBird : MonoBehaviour
{
    private Vector3 m_home;

    private void Awake()
    {
        m_home = transform.position;
    }

    private void Update()
    {
        transform.position = m_home + new Vector3(Mathf.Cos(Time.time * 0.3f), 0f, Mathf.Sin(Time.time * 0.3f)) * 12f;
    }
}
