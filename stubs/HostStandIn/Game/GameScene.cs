// Stand-in for the game's scenes (the menu and the ship with its crew, monitors, terminal, lever,
// furniture, item and enemy assets and moons): builds them from the game's own classes so the
// example host can run the mod's jobs. Moons' levels are a plain floor with AI nodes and a dungeon of tiles, made per seed.
using System;
using System.Collections.Generic;
using System.Linq;
using DunGen;
using GameNetcodeStuff;
using Unity.Netcode;
using Unity.Netcode.Transports.UTP;
using UnityEngine;

namespace HostStandIn;

public static class GameScene
{
    /// <summary>Layers: 2 ignores raycasts (the ship's room box), 3 holds players, 6 items.</summary>
    public const int IgnoreRaycastLayer = 2, PlayerLayer = 3, PropsLayer = 6;

    /// <summary>The moon ids and names the ship can fly to.</summary>
    public static readonly (int Id, string Name)[] Moons = { (0, "0 Alpha"), (1, "1 Beta"), (2, "2 Gamma"), (4, "4 Delta"), (7, "7 Epsilon"), (9, "9 Zeta") };

    /// <summary>Builds the menu, the network manager and the ship; returns the ship (StartOfRound.Instance).
    /// Players' slot 0 takes playerName (the local host once it hosts). A second call returns the ship already built.</summary>
    public static StartOfRound Build(string playerName = "Player")
    {
        if (StartOfRound.Instance != null) return StartOfRound.Instance;
        var network = new GameObject("NetworkManager");
        network.AddComponent<UnityTransport>();
        network.AddComponent<NetworkManager>();
        new GameObject("GameNetworkManager").AddComponent<GameNetworkManager>();
        var menu = new GameObject("MenuManager").AddComponent<MenuManager>();
        menu.menuButtons = new GameObject("MenuButtons");
        menu.loadingScreen = new GameObject("LoadingScreen");
        new GameObject("IngamePlayerSettings").AddComponent<IngamePlayerSettings>();
        new GameObject("DissonanceComms").AddComponent<Dissonance.DissonanceComms>();
        var hud = new GameObject("HUDManager").AddComponent<HUDManager>();
        hud.gameOverAnimator = hud.gameObject.AddComponent<Animator>();
        Networked("TimeOfDay").AddComponent<TimeOfDay>();
        new GameObject("ShipBuildModeManager").AddComponent<ShipBuildModeManager>();

        var items = ScriptableObject.CreateInstance<AllItemsList>();
        var flashlight = ItemAsset(items, "Flashlight", false, 15, 0, 0);
        var bolt = ItemAsset(items, "Big bolt", true, 0, 20, 60);
        var crawler = EnemyAsset<CrawlerAI>("Crawler", false);
        var dog = EnemyAsset<MouthDogAI>("MouthDog", true);

        var round = Networked("RoundManager").AddComponent<RoundManager>();
        round.mapPropsContainer = new GameObject("MapPropsContainer");
        round.dungeonGenerator = new GameObject("DungeonGenerator").AddComponent<RuntimeDungeon>();
        // The dungeon lies on the level's floor; its tiles each have a big door at their entrance.
        round.dungeonGenerator.transform.position = new(0, -40f, 0);
        round.dungeonGenerator.Generator.TilePrefabs = new() { TileAsset("Hall"), TileAsset("Room"), TileAsset("Storage") };
        var hazards = new[] { HazardAsset<Landmine>("Landmine", true), HazardAsset<Turret>("Turret", true), HazardAsset<SpikeRoofTrap>("SpikeRoofTrap", false) };
        round.possibleCodesForBigDoors = Enumerable.Range(0, 26 * 10).Select(i => $"{(char)('a' + i / 10)}{i % 10}").ToArray();
        round.buildLevel = BuildLevel;

        var ship = Networked("StartOfRound").AddComponent<StartOfRound>();
        ship.startGameWhir = ship.gameObject.AddComponent<AudioSource>();
        ship.allItemsList = items;
        ship.levels = Moons.Select(moon => Level(moon.Id, moon.Name, bolt, crawler, dog, hazards)).ToArray();
        ship.currentLevel = ship.levels[0];
        ship.shipLandingPosition = new GameObject("ShipLandingPosition").transform;
        var hull = new GameObject("HangarShip").transform;
        ship.elevatorTransform = hull;
        // The ship room: 6 wide, 12 long; the terminal and monitors at the back (-z), the door at the front.
        Solid(hull, "ShipFloor", new(0, -0.25f, 0), new(6.4f, 0.5f, 12.4f));
        var room = Solid(hull, "ShipInnerRoomBounds", new(0, 1.6f, 0), new(6, 3.2f, 12));
        room.isTrigger = true; room.gameObject.layer = IgnoreRaycastLayer;
        ship.shipInnerRoomBounds = room;
        ship.shipDoorNode = Child(hull, "ShipDoorNode", new(0, 0, 5.8f));
        ship.playerSpawnPositions = Enumerable.Range(0, 4).Select(i => Child(hull, "PlayerSpawn" + i, new(-1.5f + i, 0, 2))).ToArray();
        ship.mapScreen = Monitor(hull, "MapScreen", -1.6f);
        ship.securityCameraScreen = Monitor(hull, "SecurityCameraScreen", 1.6f);

        var terminal = Networked("Terminal", hull, new(0, 0, -5.6f)).AddComponent<Terminal>();
        Solid(terminal.transform, "TerminalBody", new(0, 0.75f, 0), new(1.2f, 1.5f, 0.6f));
        var use = terminal.gameObject.AddComponent<InteractTrigger>();
        use.hoverTip = "Use terminal";
        use.playerPositionNode = Child(hull, "TerminalStandingNode", new(0, 0, -4.6f));
        terminal.screenText = terminal.gameObject.AddComponent<TerminalInputField>();
        terminal.placeableObject = terminal.gameObject.AddComponent<PlaceableShipObject>();
        terminal.buyableItemsList = new[] { flashlight };

        var lever = Networked("StartGameLever", hull, new(2.6f, 1.2f, 3.5f)).AddComponent<StartMatchLever>();
        lever.leverAnimatorObject = lever.gameObject.AddComponent<Animator>();
        lever.triggerScript = lever.gameObject.AddComponent<InteractTrigger>();
        lever.triggerScript.hoverTip = "Pull lever";

        ship.allPlayerScripts = Enumerable.Range(0, 4).Select(slot => Player(slot, slot == 0 ? playerName : "Player " + (slot + 1))).ToArray();
        ship.mapScreen.targetedPlayer = ship.allPlayerScripts[0];
        ship.unlockablesList = ScriptableObject.CreateInstance<UnlockablesList>();
        // Teleporters stand on the crew side; their buttons sit on the wall beside the terminal.
        ship.unlockablesList.unlockables.Add(Teleporter("Teleporter", false, new(-2.4f, 0, 1.5f), new(-1f, 1.3f, -5.8f)));
        ship.unlockablesList.unlockables.Add(Teleporter("Inverse Teleporter", true, new(2.4f, 0, 1f), new(1f, 1.3f, -5.8f)));
        return ship;
    }

    static GameObject Networked(string name, Transform? parent = null, Vector3 local = default)
    {
        var go = new GameObject(name);
        if (parent != null) { go.transform.SetParent(parent, false); go.transform.localPosition = local; }
        go.AddComponent<NetworkObject>();
        return go;
    }

    static Transform Child(Transform parent, string name, Vector3 local)
    {
        var child = new GameObject(name).transform;
        child.SetParent(parent, false); child.localPosition = local;
        return child;
    }

    static BoxCollider Solid(Transform parent, string name, Vector3 local, Vector3 size)
    {
        var block = GameObject.CreatePrimitive(PrimitiveType.Cube);
        block.name = name;
        block.transform.SetParent(parent, false); block.transform.localPosition = local; block.transform.localScale = size;
        return block.GetComponent<BoxCollider>();
    }

    static ManualCameraRenderer Monitor(Transform hull, string name, float x)
    {
        var monitor = Networked(name, hull, new(x, 0, -5.85f)).AddComponent<ManualCameraRenderer>();
        MeshRenderer Screen(string part, float y)
        {
            var screen = Solid(monitor.transform, name + part, new(0, y, 0), new(1.2f, 0.8f, 0.1f));
            screen.enabled = false;
            return screen.GetComponent<MeshRenderer>();
        }
        monitor.mesh = Screen("Upper", 1.7f); monitor.mesh2 = Screen("Lower", 0.85f);
        return monitor;
    }

    static PlayerControllerB Player(int slot, string name)
    {
        var go = new GameObject("Player (" + slot + ")") { layer = PlayerLayer };
        // Free slots wait far below the ship until a client takes them.
        go.transform.position = new(10 * slot, -200, 0);
        var controller = go.AddComponent<CharacterController>();
        controller.height = 2.5f; controller.radius = 0.3f; controller.center = new(0, 1.25f, 0);
        go.AddComponent<NetworkObject>();
        var player = go.AddComponent<PlayerControllerB>();
        player.playerUsername = name; player.playerClientId = (ulong)slot; player.thisController = controller;
        player.gameplayCamera = Child(go.transform, "Camera", new(0, 2.1f, 0)).gameObject.AddComponent<Camera>();
        player.playerBodyAnimator = Child(go.transform, "Body", new()).gameObject.AddComponent<Animator>();
        player.mapRadarDotAnimator = Child(go.transform, "RadarDot", new()).gameObject.AddComponent<Animator>();
        player.thisPlayerModelArms = Child(go.transform, "Arms", new(0, 1.6f, 0.3f)).gameObject.AddComponent<MeshRenderer>();
        player.audioListenerObject = player.gameplayCamera.gameObject;
        return player;
    }

    static Item ItemAsset(AllItemsList list, string name, bool scrap, int price, int min, int max)
    {
        var item = ScriptableObject.CreateInstance<Item>();
        item.name = item.itemName = name; item.itemId = list.itemsList.Count; item.isScrap = scrap;
        item.creditsWorth = price; item.minValue = min; item.maxValue = max;
        var prefab = Prefabs.Create(name);
        prefab.layer = PropsLayer;
        prefab.transform.localScale = new(0.3f, 0.3f, 0.3f);
        prefab.AddComponent<MeshRenderer>();
        prefab.AddComponent<BoxCollider>().isTrigger = true;
        prefab.AddComponent<NetworkObject>();
        prefab.AddComponent<PhysicsProp>().itemProperties = item;
        item.spawnPrefab = prefab;
        list.itemsList.Add(item);
        return item;
    }

    static EnemyType EnemyAsset<T>(string name, bool outside) where T : EnemyAI
    {
        var type = ScriptableObject.CreateInstance<EnemyType>();
        type.name = type.enemyName = name; type.isOutsideEnemy = outside;
        var prefab = Prefabs.Create(name);
        prefab.AddComponent<NetworkObject>();
        prefab.AddComponent<T>().enemyType = type;
        type.enemyPrefab = prefab;
        return type;
    }

    static SelectableLevel Level(int id, string name, Item scrap, EnemyType inside, EnemyType outside, IndoorMapHazard[] hazards)
    {
        var level = ScriptableObject.CreateInstance<SelectableLevel>();
        level.name = level.PlanetName = name; level.levelID = id; level.indoorMapHazards = hazards;
        level.spawnableScrap.Add(scrap); level.Enemies.Add(inside); level.OutsideEnemies.Add(outside);
        return level;
    }

    /// <summary>A dungeon tile (12 by 12) with a big door, reachable from the terminal, at its entrance (local -z).</summary>
    static GameObject TileAsset(string name)
    {
        var prefab = Prefabs.Create(name);
        var door = new GameObject("BigDoor");
        door.transform.SetParent(prefab.transform, false); door.transform.localPosition = new(0, 0, -6);
        prefab.AddComponent<Tile>();
        door.AddComponent<NetworkObject>(); door.AddComponent<TerminalAccessibleObject>();
        return prefab;
    }

    static IndoorMapHazard HazardAsset<T>(string name, bool coded) where T : IndoorHazard
    {
        var type = ScriptableObject.CreateInstance<IndoorMapHazardType>();
        var prefab = type.prefabToSpawn = Prefabs.Create(name);
        type.name = name;
        prefab.AddComponent<NetworkObject>();
        prefab.AddComponent<T>().mapHazardType = type;
        if (coded) prefab.AddComponent<TerminalAccessibleObject>();
        return new IndoorMapHazard { hazardType = type };
    }

    static UnlockableItem Teleporter(string name, bool inverse, Vector3 pad, Vector3 button)
    {
        var prefab = Prefabs.Create(name);
        // Children are parented before their components are added, so the asset never wakes.
        var buttonObject = new GameObject(name + " Button");
        buttonObject.transform.SetParent(prefab.transform, false); buttonObject.transform.localPosition = button - pad;
        var placeableObject = new GameObject(name + " Placement");
        placeableObject.transform.SetParent(prefab.transform, false);
        var beamPoint = new GameObject(name + " Beam");
        beamPoint.transform.SetParent(prefab.transform, false);
        prefab.AddComponent<NetworkObject>();
        var parent = prefab.AddComponent<AutoParentToShip>();
        parent.positionOffset = parent.startingPositionOffset = pad;
        var teleporter = prefab.AddComponent<ShipTeleporter>();
        teleporter.isInverseTeleporter = inverse; teleporter.teleportOutPosition = beamPoint.transform;
        teleporter.buttonTrigger = buttonObject.AddComponent<InteractTrigger>();
        teleporter.buttonTrigger.hoverTip = "Beam " + (inverse ? "out" : "up");
        placeableObject.AddComponent<PlaceableShipObject>().parentObject = parent;
        return new UnlockableItem { unlockableName = name, prefabObject = prefab, inStorage = true };
    }

    /// <summary>A moon's level, in the moon's scene: the ground around the ship, a floor 60 by 60 below it, and inside and
    /// outside AI nodes placed from the seed.</summary>
    static void BuildLevel(int seed, SelectableLevel level)
    {
        var round = RoundManager.Instance;
        var random = new System.Random(seed);
        var root = new GameObject("Environment").transform;
        UnityEngine.SceneManagement.SceneManager.MoveGameObjectToScene(root.gameObject, UnityEngine.SceneManagement.SceneManager.GetSceneByName(level.PlanetName));
        Solid(root, "LevelFloor " + level.PlanetName, new(0, -40.25f, 0), new(60, 0.5f, 60));
        // The moon's ground around the landed ship, level with the ship's floor, under the outside nodes.
        Solid(root, "LevelGround " + level.PlanetName, new(0, -0.25f, 0), new(100, 0.5f, 100));
        GameObject Node(string kind, int index, Vector3 position)
        {
            var node = new GameObject(kind + "AINode" + index);
            node.transform.SetParent(root, false);
            node.transform.localPosition = position;
            return node;
        }
        // Inside nodes lie on the floor; outside ones 25 to 45 from the ship, beside it.
        round.insideAINodes = Enumerable.Range(0, 8).Select(i => Node("Inside", i, new(random.Next(-25, 26), -40f, random.Next(-25, 26)))).ToArray();
        round.outsideAINodes = Enumerable.Range(0, 4).Select(i => Node("Outside", i, new((i % 2 == 0 ? 1 : -1) * random.Next(25, 46), 0f, random.Next(-20, 21)))).ToArray();
        round.currentDungeonType = 0;
    }
}
