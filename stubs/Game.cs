// Stand-in for the co-op game the plug-in runs inside: a plain game that lets the plug-in's code
// run. It has a main menu, a lobby scene with a ship, a few moons and interiors, a landing that
// generates a floor with nodes, doors, traps and enemies, and a take-off back to orbit. States
// change over frames, as the real game's network calls do.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using DunGen;
using DunGen.Graph;
using GameNetcodeStuff;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace DunGen.Graph
{
    public sealed class DungeonFlow : ScriptableObject { }
}

namespace DunGen
{
    public sealed class DungeonGenerator { public DungeonFlow DungeonFlow; }
    public sealed class RuntimeDungeon : MonoBehaviour { public DungeonGenerator Generator = new DungeonGenerator(); }
}

namespace GameNetcodeStuff
{
    public class PlayerControllerB : MonoBehaviour
    {
        public bool isPlayerDead, isInHangarShipRoom, isInElevator;
        public bool disableMoveInput, disableLookInput, disableInteract;
        public ulong playerClientId;
        public Transform cameraContainerTransform;
        public Camera gameplayCamera;
        private float cameraUp;

        /// <summary>
        /// Only the position is set and the rotation and the other flags are ignored, while the
        /// game's method also turns the player when withRotation is set.
        /// </summary>
        public void TeleportPlayer(Vector3 pos, bool withRotation = false, float rot = 0f, bool allowInteractTrigger = false, bool enableController = true)
        {
            transform.position = pos;
        }

        private void Jump_performed() { }
        private void Interact_performed() { }
    }
}

public enum LevelWeatherType { None = -1, DustClouds, Rainy, Stormy, Foggy, Flooded, Eclipsed }

public class IntWithRarity
{
    public int id, rarity;
    public IntWithRarity(int id, int rarity, AnimationCurve curve) { this.id = id; this.rarity = rarity; }
}

public sealed class AnimationCurve { }

public class IndoorMapType { public DungeonFlow dungeonFlow; }

public sealed class SelectableLevel : ScriptableObject
{
    public string PlanetName;
    public LevelWeatherType currentWeather;
    public IntWithRarity[] dungeonFlowTypes;
}

public class HostSettings
{
    public string lobbyName, serverTag;
    public bool isLobbyPublic;
    public HostSettings(string name, bool isPublic, string tag = "") { lobbyName = name; isLobbyPublic = isPublic; serverTag = tag; }
}

public class Terminal : MonoBehaviour { public int groupCredits = 60; }
public class ItemDropship : MonoBehaviour { public Transform deliverVehiclePoint; public Transform[] itemSpawnPositions; }
public class Landmine : MonoBehaviour { }
public class Turret : MonoBehaviour { }
public class SpikeRoofTrap : MonoBehaviour { }
public class EnemyAI : MonoBehaviour { }

public class EntranceTeleport : MonoBehaviour
{
    public bool isEntranceToBuilding;
    public int entranceId;
    /// <summary>Where the door leads (the matching door on the other side).</summary>
    public Transform exitPoint;

    /// <summary>
    /// Only the local player is moved to the exit point here; the game also records whether the
    /// player is now inside the facility.
    /// </summary>
    public void TeleportPlayer()
    {
        var player = GameNetworkManager.Instance?.localPlayerController;
        if (player != null && exitPoint != null) player.TeleportPlayer(exitPoint.position);
    }
}

public class TimeOfDay : MonoBehaviour
{
    public static TimeOfDay Instance;
    public float timeUntilDeadline = 3240f, totalTime = 1080f;
    void Awake() { Instance = this; }
}

public class MenuManager : MonoBehaviour
{
    public bool isInitScene;
    public GameObject menuButtons;
    public GameObject HostSettingsScreen;
    private void Start() { }
}

public class GameNetworkManager : MonoBehaviour
{
    public static GameNetworkManager Instance;
    public PlayerControllerB localPlayerController;
    public string currentSaveFileName = "LCSaveFile1";
    public int saveFileNum;
    public HostSettings lobbyHostSettings;
    /// <summary>Saves written by SaveGame; each is a file under persistentDataPath named after the save.</summary>
    public int savesWritten;

    void Awake() { Instance = this; }

    /// <summary>
    /// Hosting here only checks for host settings, saves and loads the ship scene; no network
    /// session is started as the game does.
    /// </summary>
    public void StartHost()
    {
        if (lobbyHostSettings == null) throw new InvalidOperationException("no host settings");
        SaveGame();
        SceneManager.LoadScene("SampleSceneRelay");
    }

    public void Disconnect()
    {
        localPlayerController = null;
        SceneManager.LoadScene("MainMenu");
    }

    /// <summary>
    /// The save here is one line naming the slot, and SaveItemsInShip and SaveLocalPlayerValues
    /// below do nothing, while the game stores its full save data in these calls.
    /// </summary>
    public void SaveGame()
    {
        SaveGameValues();
        savesWritten++;
    }
    public void SaveGameValues()
    {
        var dir = Application.persistentDataPath;
        if (string.IsNullOrEmpty(dir)) return;
        System.IO.Directory.CreateDirectory(dir);
        System.IO.File.WriteAllText(System.IO.Path.Combine(dir, currentSaveFileName), "slot " + saveFileNum);
    }
    public void SaveItemsInShip() { }
    public void SaveLocalPlayerValues() { }
}

public class RoundManager : MonoBehaviour
{
    public static RoundManager Instance;
    public SelectableLevel currentLevel;
    public IndoorMapType[] dungeonFlowTypes;
    public RuntimeDungeon dungeonGenerator;
    public int currentDungeonType = -1;
    public GameObject[] insideAINodes = new GameObject[0];
    public GameObject[] outsideAINodes = new GameObject[0];
    public bool dungeonCompletedGenerating;
    public List<EnemyAI> SpawnedEnemies = new List<EnemyAI>();
    internal int Seed;
    internal GameObject LevelRoot;

    void Awake() { Instance = this; }

    /// <summary>Picks the level's interior by rarity with the round's seed, then builds it.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void GenerateNewFloor()
    {
        // The interior is built here in one call as empty marker objects; the game's dungeon
        // generator builds real rooms and reports completion itself, while here StartOfRound's
        // countdown sets dungeonCompletedGenerating.
        var rng = new System.Random(Seed);
        var flows = currentLevel.dungeonFlowTypes ?? new IntWithRarity[0];
        int total = flows.Sum(f => Math.Max(0, f.rarity));
        int pick = total > 0 ? rng.Next(total) : 0, id = flows.Length > 0 ? flows[0].id : 0;
        foreach (var f in flows)
        {
            if (pick < f.rarity) { id = f.id; break; }
            pick -= Math.Max(0, f.rarity);
        }
        currentDungeonType = id;
        dungeonGenerator.Generator.DungeonFlow = dungeonFlowTypes[id].dungeonFlow;
        StandInWorld.BuildLevel(this, rng);
    }
}

public class StartOfRound : MonoBehaviour
{
    public static StartOfRound Instance;
    public SelectableLevel[] levels;
    public int currentLevelID;
    public SelectableLevel currentLevel;
    public bool travellingToNewLevel, shipHasLanded, inShipPhase = true, shipIsLeaving;
    public Transform[] playerSpawnPositions;
    public Collider shipBounds;
    public Transform shipDoorNode;
    public bool allowLocalPlayerDeath = true;
    public bool overrideRandomSeed;
    public int overrideSeedNumber;
    int _countdown;
    Action _whenDone;

    void Awake() { Instance = this; }
    void OnDestroy() { if (Instance == this) Instance = null; }

    void After(int frames, Action done) { _countdown = frames; _whenDone = done; }

    void Update()
    {
        if (_whenDone == null || --_countdown > 0) return;
        var done = _whenDone;
        _whenDone = null;
        done();
    }

    /// <summary>
    /// newGroupCreditsAmount is ignored in this stub, so the terminal's credits stay as they are;
    /// the game sets them to that amount when the level changes.
    /// </summary>
    public void ChangeLevelServerRpc(int levelID, int newGroupCreditsAmount)
    {
        travellingToNewLevel = true;
        After(90, () => { currentLevelID = levelID; currentLevel = levels[levelID]; travellingToNewLevel = false; });
    }

    public void StartGameServerRpc()
    {
        if (!inShipPhase) return;
        inShipPhase = false;
        var rm = RoundManager.Instance;
        rm.currentLevel = currentLevel;
        rm.Seed = overrideRandomSeed ? overrideSeedNumber : new System.Random().Next();
        After(120, () =>
        {
            rm.GenerateNewFloor();
            After(60, () => { rm.dungeonCompletedGenerating = true; shipHasLanded = true; });
        });
    }

    public void EndGameServerRpc(int playerClientId)
    {
        if (!shipHasLanded) return;
        shipIsLeaving = true;
        shipHasLanded = false;
        After(150, () =>
        {
            var rm = RoundManager.Instance;
            if (rm.LevelRoot != null) UnityEngine.Object.Destroy(rm.LevelRoot);
            rm.insideAINodes = new GameObject[0];
            rm.outsideAINodes = new GameObject[0];
            rm.SpawnedEnemies.Clear();
            rm.dungeonCompletedGenerating = false;
            shipIsLeaving = false;
            inShipPhase = true;
        });
    }
}

/// <summary>Builds the stand-in game's scenes and content.</summary>
public static class StandInWorld
{
    public static readonly string[] MoonNames = { "41 Experimentation", "220 Assurance", "56 Vow", "71 Gordion", "61 March" };
    public static readonly string[] InteriorNames = { "Level1Flow", "Level2Flow", "Level3Flow" };
    static readonly LevelWeatherType[] MoonWeather = { LevelWeatherType.None, LevelWeatherType.Rainy, LevelWeatherType.Foggy, LevelWeatherType.None, LevelWeatherType.Stormy };

    public static void Register()
    {
        SceneManager.Builders["MainMenu"] = BuildMenu;
        SceneManager.Builders["SampleSceneRelay"] = BuildShip;
        var net = new GameObject("NetworkManager");
        UnityEngine.Object.DontDestroyOnLoad(net);
        net.AddComponent<GameNetworkManager>();
    }

    static GameObject Child(Transform parent, string name, Vector3 pos)
    {
        var go = new GameObject(name);
        go.transform.SetParent(parent, false);
        go.transform.position = pos;
        return go;
    }

    static void BuildMenu()
    {
        var canvasGo = new GameObject("Canvas", typeof(RectTransform));
        canvasGo.AddComponent<Canvas>();
        var buttons = new GameObject("MenuContainer", typeof(RectTransform));
        buttons.transform.SetParent(canvasGo.transform, false);
        float y = -300f;
        foreach (var label in new[] { "> Host", "> Join", "> Settings", "> Quit" })
        {
            var b = new GameObject(label, typeof(RectTransform));
            b.transform.SetParent(buttons.transform, false);
            var rt = (RectTransform)b.transform;
            rt.anchoredPosition = new Vector2(-600f, y += 60f);
            rt.sizeDelta = new Vector2(300f, 40f);
            b.AddComponent<UnityEngine.UI.Button>();
            b.AddComponent<TMPro.TextMeshProUGUI>().text = label;
        }
        var hostScreen = new GameObject("HostSettings", typeof(RectTransform));
        hostScreen.transform.SetParent(canvasGo.transform, false);
        hostScreen.SetActive(false);
        var menu = new GameObject("MenuManager").AddComponent<MenuManager>();
        menu.menuButtons = buttons;
        menu.HostSettingsScreen = hostScreen;
    }

    static void BuildShip()
    {
        var ship = new GameObject("Environment");
        var spawn = Child(ship.transform, "Spawn", new Vector3(0f, 0.3f, -2f));
        var door = Child(ship.transform, "ShipDoor", new Vector3(0f, 0.3f, 6f));
        door.transform.rotation = Quaternion.LookRotation(Vector3.forward, Vector3.up);
        var bounds = Child(ship.transform, "ShipBounds", Vector3.zero).AddComponent<Collider>();
        bounds.bounds = new Bounds(new Vector3(0f, 1.5f, 0f), new Vector3(8f, 4f, 14f));
        Child(ship.transform, "Terminal", new Vector3(-3f, 0.3f, -4f)).AddComponent<Terminal>().groupCredits = 60;

        var flows = InteriorNames.Select(n => new IndoorMapType { dungeonFlow = new DungeonFlow { name = n } }).ToArray();
        var levels = MoonNames.Select((n, i) => new SelectableLevel
        {
            name = n.Split(' ')[1] + "Level",
            PlanetName = n,
            currentWeather = MoonWeather[i],
            dungeonFlowTypes = new[] { new IntWithRarity(i % flows.Length, 100, null), new IntWithRarity((i + 1) % flows.Length, 30, null) },
        }).ToArray();

        var systems = new GameObject("Systems");
        var round = systems.AddComponent<StartOfRound>();
        round.levels = levels;
        round.currentLevelID = 0;
        round.currentLevel = levels[0];
        round.playerSpawnPositions = new[] { spawn.transform };
        round.shipBounds = bounds;
        round.shipDoorNode = door.transform;
        var rm = systems.AddComponent<RoundManager>();
        rm.dungeonFlowTypes = flows;
        rm.dungeonGenerator = systems.AddComponent<RuntimeDungeon>();
        systems.AddComponent<TimeOfDay>();

        var player = new GameObject("Player").AddComponent<PlayerControllerB>();
        player.transform.position = spawn.transform.position;
        player.cameraContainerTransform = Child(player.transform, "CameraContainer", spawn.transform.position).transform;
        player.gameplayCamera = Child(player.cameraContainerTransform, "Camera", spawn.transform.position).AddComponent<Camera>();
        GameNetworkManager.Instance.localPlayerController = player;
    }

    /// <summary>Lays out the landed level: dropship, outside nodes, the facility with its doors, nodes, traps and enemies.</summary>
    internal static void BuildLevel(RoundManager rm, System.Random rng)
    {
        var root = new GameObject("Level " + rm.currentLevel.PlanetName);
        rm.LevelRoot = root;
        var drop = Child(root.transform, "ItemShip", new Vector3(-20f, 0f, 30f)).AddComponent<ItemDropship>();
        drop.itemSpawnPositions = new[] { Child(drop.transform, "Spawn0", new Vector3(-21f, 0f, 30f)).transform, Child(drop.transform, "Spawn1", new Vector3(-19f, 0f, 31f)).transform };
        rm.outsideAINodes = Enumerable.Range(0, 8).Select(i => Child(root.transform, "OutsideAINode", new Vector3(rng.Next(-80, 80), 0f, rng.Next(10, 120)))).ToArray();

        float insideY = -200f;
        int size = 10 + rng.Next(20) + rm.currentDungeonType * 5;
        rm.insideAINodes = Enumerable.Range(0, size).Select(i => Child(root.transform, "AINode", new Vector3(rng.Next(-60, 60), insideY, rng.Next(-60, 60)))).ToArray();

        var front = Child(root.transform, "EntranceTeleportA", new Vector3(0f, 0f, 90f)).AddComponent<EntranceTeleport>();
        var frontInside = Child(root.transform, "EntranceTeleportA(Inside)", new Vector3(0f, insideY, 0f)).AddComponent<EntranceTeleport>();
        var fire = Child(root.transform, "EntranceTeleportB", new Vector3(50f, 0f, 60f)).AddComponent<EntranceTeleport>();
        var fireInside = Child(root.transform, "EntranceTeleportB(Inside)", new Vector3(40f, insideY, 40f)).AddComponent<EntranceTeleport>();
        front.isEntranceToBuilding = true; front.entranceId = 0; front.exitPoint = frontInside.transform;
        frontInside.isEntranceToBuilding = false; frontInside.entranceId = 0; frontInside.exitPoint = front.transform;
        fire.isEntranceToBuilding = true; fire.entranceId = 1; fire.exitPoint = fireInside.transform;
        fireInside.isEntranceToBuilding = false; fireInside.entranceId = 1; fireInside.exitPoint = fire.transform;

        for (int i = rng.Next(2, 6); i > 0; i--) Child(root.transform, "Landmine", Vector3.zero).AddComponent<Landmine>();
        for (int i = rng.Next(0, 3); i > 0; i--) Child(root.transform, "Turret", Vector3.zero).AddComponent<Turret>();
        for (int i = rng.Next(0, 2); i > 0; i--) Child(root.transform, "SpikeRoofTrap", Vector3.zero).AddComponent<SpikeRoofTrap>();
        for (int i = rng.Next(1, 4); i > 0; i--) rm.SpawnedEnemies.Add(Child(root.transform, "Enemy", Vector3.zero).AddComponent<EnemyAI>());
    }
}
