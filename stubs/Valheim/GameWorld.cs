// Stand-in for the game (Valheim): the one entry that boots a world in a mode, and shuts it down.
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using Splatform;
using Object = UnityEngine.Object;

public enum WorldMode
{
    SinglePlayer,
    ListenHost,
    DedicatedServer,
    Client,
}

public static class GameWorld
{
    private static readonly List<Object> s_owned = new List<Object>();

    public static WorldMode Mode { get; private set; }

    public static string GameRoot { get; private set; }

    public static bool IsBooted => ZNet.instance != null;

    // The point on the ground under p.
    public static Vector3 Ground(Vector3 p)
        => WorldGenerator.instance != null ? new Vector3(p.x, WorldGenerator.instance.GetHeight(p.x, p.z), p.z) : p;

    // A fresh world: the game's systems, its content, the local player (unless dedicated) and the objects
    // near the spawn point. The admin and ban lists live in gameRoot. Clients still have to ConnectToServer.
    public static void Boot(WorldMode mode, string gameRoot, string playerName = "Admin", string platformId = "Steam_76561198000000001")
    {
        Shutdown();
        Directory.CreateDirectory(gameRoot);
        Mode = mode;
        GameRoot = gameRoot;
        PlatformManager.DistributionPlatform = new DistributionPlatform
        {
            LocalUser = new LocalUser { PlatformUserID = new PlatformUserID(platformId) },
        };
        Localization.instance = new Localization();
        WorldGenerator.instance = new WorldGenerator();
        ZDOMan.instance = new ZDOMan(System.Math.Abs((long)(platformId + "/" + mode).GetStableHashCode()) + 1);
        Content.Build(Localization.instance);
        s_owned.AddRange(Content.Prefabs);
        s_owned.AddRange(Content.Effects);

        Own(new GameObject("FejdStartup")).AddComponent<FejdStartup>();
        GameObject main = Own(new GameObject("_GameMain"));
        main.AddComponent<ZNet>().Setup(mode != WorldMode.Client, mode == WorldMode.DedicatedServer, gameRoot);
        main.AddComponent<Game>().m_spawnPoint = Ground(Vector3.zero);
        main.AddComponent<ZoneSystem>();
        main.AddComponent<MessageHud>();
        main.AddComponent<Chat>();

        GameObject dbObject = Own(new GameObject("_ObjectDB"));
        dbObject.SetActive(false);
        ObjectDB db = dbObject.AddComponent<ObjectDB>();
        db.m_items.AddRange(Content.Items);
        db.m_StatusEffects.AddRange(Content.Effects);
        dbObject.SetActive(true);

        GameObject sceneObject = Own(new GameObject("_ZNetScene"));
        sceneObject.SetActive(false);
        sceneObject.AddComponent<ZNetScene>().m_prefabs.AddRange(Content.Prefabs);
        sceneObject.SetActive(true);

        EnvMan env = main.AddComponent<EnvMan>();
        env.m_environments = Content.Environments();
        env.m_weatherCycle = Content.WeatherCycle();
        main.AddComponent<RandEventSystem>().m_events = Content.Events();
        main.AddComponent<SpawnSystem>().m_spawners = Content.NaturalSpawns();
        main.AddComponent<Minimap>();
        Own(new GameObject("_GameCamera")).AddComponent<GameCamera>();

        if (mode != WorldMode.DedicatedServer)
        {
            GameObject go = Object.Instantiate(Content.Get("Player"), Game.instance.GetSpawnPoint(), Quaternion.identity);
            Player player = go.GetComponent<Player>();
            player.SetPlayerName(playerName);
            player.SetLocalPlayer();
            go.AddComponent<PlayerController>();
            Content.Outfit(player);
        }
        Content.PlaceObjects();
    }

    // Removes the world's objects and resets the game's static state.
    public static void Shutdown()
    {
        foreach (ZNetView view in Object.FindObjectsByType<ZNetView>(FindObjectsSortMode.None))
        {
            Object.Destroy(view.gameObject);
        }
        foreach (Object o in s_owned)
        {
            Object.Destroy(o);
        }
        s_owned.Clear();
        Player.ResetPlayers();
        Character.ResetAll();
        SpawnSystem.m_nospawn = false;
        Game.m_noMap = false;
        ZNet.instance = null;
        ZNetScene.instance = null;
        ObjectDB.instance = null;
        ZoneSystem.instance = null;
        EnvMan.instance = null;
        RandEventSystem.instance = null;
        Minimap.instance = null;
        GameCamera.instance = null;
        Chat.instance = null;
        MessageHud.instance = null;
        FejdStartup.instance = null;
        Game.instance = null;
        ZDOMan.instance = null;
        Localization.instance = null;
        WorldGenerator.instance = null;
        PlatformManager.DistributionPlatform = null;
        ZNetView.s_initZDO = null;
        ZInput.Reset();
        GameRoot = null;
    }

    private static GameObject Own(GameObject go)
    {
        s_owned.Add(go);
        return go;
    }
}
