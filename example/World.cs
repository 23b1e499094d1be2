// The loader's and the game's part: creates the plug-in as the loader does, then builds a small
// round (this machine as host, alone in its lobby, three moons, a terminal, a HUD, a cruiser on
// the ground and the player's input) and runs StartOfRound.Start. Used by Program and by tests/.
using System.Collections.Generic;
using System.Linq;
using DunGen.Graph;
using GameNetcodeStuff;
using SimpleBlackBox;
using TMPro;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.InputSystem;

/// <summary>
/// Static handles to the objects that Build makes. They stay null until Build has run. Program
/// reads Terminal, Hud and Local from them every frame, so Build must come first.
/// </summary>
public static class World
{
    public static NetworkManager Net;
    public static StartOfRound Round;
    public static HUDManager Hud;
    public static Terminal Terminal;
    public static PlayerControllerB Local;
    public static VehicleController Cruiser;
    public static InputActionAsset Input;

    public static void Build()
    {
        Engine.NewScene();
        var loader = new GameObject("BepInEx_Manager");
        // Keeps the loader's object, and the Plugin component on it, alive across scene loads.
        Object.DontDestroyOnLoad(loader);
        loader.AddComponent<Plugin>();

        Net = Make<NetworkManager>("NetworkManager");
        // With IsListening true, SuiteAnnounce and both gates go on past their early return. With
        // IsServer true, SuiteAnnounce records this machine's own id through TestingGate.Record
        // instead of sending a message to the host.
        Net.IsListening = Net.IsHost = Net.IsServer = true;

        Hud = Make<HUDManager>("HUD");
        Hud.weightCounter = Make<TextMeshProUGUI>("WeightCounter", Hud.transform);
        Hud.weightCounter.text = "0 lb";
        Hud.weightCounter.color = new Color(1f, 0.5f, 0.2f);
        Hud.weightCounter.gameObject.AddComponent<Animator>();

        Round = Make<StartOfRound>("StartOfRound");
        // Four slots with ids 0 to 3. Only slot 0 is made player-controlled below, so
        // TestingGate.Unlocked finds no other controlled slot to check and is true.
        Round.allPlayerScripts = Enumerable.Range(0, 4).Select(i => Player(i, "Player #" + i)).ToArray();
        Local = Round.allPlayerScripts[0];
        Local.playerUsername = "Ada";
        Local.isPlayerControlled = true;
        // TestingGate.Unlocked compares each slot against this controller, so it must be the very
        // object held in allPlayerScripts[0].
        Make<GameNetworkManager>("GameNetworkManager").localPlayerController = Local;
        Round.levels = new[]
        {
            Moon(0, "7 Ember", 8, 12, (0, 200), (1, 40), (4, 60)),
            Moon(1, "21 Basalt", 10, 15, (0, 100), (1, 100)),
            Moon(2, "85 Tundra", 12, 18, (1, 150), (4, 50)),
        };
        // currentLevelID keeps its default of 0, which matches levels[0].levelID, so the current
        // level and its id agree.
        Round.currentLevel = Round.levels[0];
        Round.inShipPhase = true;
        Round.randomMapSeed = 4242;
        Round.magnetPoint = new GameObject("MagnetPoint").transform;
        Round.magnetPoint.position = new Vector3(0f, 1f, -12f);

        var rounds = Make<RoundManager>("RoundManager");
        rounds.minEnemiesToSpawn = 1;
        rounds.hourTimeBetweenEnemySpawnBatches = 2;
        rounds.dungeonFlowTypes = new[] { "Level1Flow", "Level2Flow", "Level1FlowExtraLarge", "Level1Flow3Exits", "Level3Flow" }
            .Select(n => new IndoorMapType { dungeonFlow = new DungeonFlow { name = n } }).ToArray();
        var time = Make<TimeOfDay>("TimeOfDay");
        time.lengthOfHours = 100f;
        time.numberOfHours = 7;
        // Seven hours of 100 each give the 700 set here. The three fields are set one by one and
        // nothing here works out totalTime from the other two.
        time.totalTime = 700f;

        Terminal = Make<Terminal>("Terminal");
        Terminal.screenText = Terminal.gameObject.AddComponent<TMP_InputField>();
        // The group starts with 60 credits. ChangeLevelServerRpc replaces them with whatever
        // amount it is sent.
        Terminal.groupCredits = 60;

        var settings = Make<IngamePlayerSettings>("PlayerSettings");
        settings.playerInput = settings.gameObject.AddComponent<PlayerInput>();
        // The same asset goes to the player input and to World.Input, so the maps and actions
        // added below are reachable from both.
        Input = settings.playerInput.actions = ScriptableObject.CreateInstance<InputActionAsset>();
        var movement = Input.AddActionMap("Movement");
        movement.AddAction("Move");
        movement.AddAction("Jump");
        Input.AddActionMap("Vehicle").AddAction("Turbo");

        Make<Collider>("Ground");
        Cruiser = Make<VehicleController>("Cruiser");
        Cruiser.transform.position = new Vector3(0f, 0.8f, 0f);
        Cruiser.mainRigidbody = Cruiser.gameObject.AddComponent<Rigidbody>();
        Cruiser.gameObject.AddComponent<NetworkObject>();
        Make<Collider>("CruiserBody", Cruiser.transform);
        var wheels = new[] { "FL", "FR", "BL", "BR" }.Select(w => Make<WheelCollider>("Wheel" + w, Cruiser.transform)).ToArray();
        // Every wheel reports grounded from the start. With otherWheels empty, the four named
        // wheels are the cruiser's only wheels.
        foreach (var w in wheels) w.isGrounded = true;
        (Cruiser.FrontLeftWheel, Cruiser.FrontRightWheel, Cruiser.BackLeftWheel, Cruiser.BackRightWheel) = (wheels[0], wheels[1], wheels[2], wheels[3]);
        Cruiser.otherWheels = new WheelCollider[0];
        Make<GrabbableObject>("Toolbox", Cruiser.transform);

        // Runs last, once everything the round's Start could look up already exists.
        Round.Start();
    }

    /// <summary>
    /// A null parent leaves the object at the scene root. The component is added to a new
    /// GameObject that carries the given name, and that component is what Make returns.
    /// </summary>
    private static T Make<T>(string name, Transform parent = null) where T : Component, new()
    {
        var go = new GameObject(name);
        go.transform.parent = parent;
        return go.AddComponent<T>();
    }

    private static PlayerControllerB Player(int slot, string name)
    {
        var p = Make<PlayerControllerB>(name);
        // The slot is used as both client ids. Slot 2 therefore has playerClientId and
        // actualClientId 2, and Program's (int)Local.playerClientId comes out as 0.
        p.playerClientId = p.actualClientId = (ulong)slot;
        p.playerUsername = name;
        // Players stand in a row one unit apart, from slot 0 at (3, 0, 2) to slot 3 at (6, 0, 2).
        p.transform.position = new Vector3(3f + slot, 0f, 2f);
        return p;
    }

    private static SelectableLevel Moon(int id, string name, int minScrap, int maxScrap, params (int id, int rarity)[] interiors)
    {
        var moon = ScriptableObject.CreateInstance<SelectableLevel>();
        moon.levelID = id;
        moon.PlanetName = name;
        (moon.minScrap, moon.maxScrap) = (minScrap, maxScrap);
        (moon.minTotalScrapValue, moon.maxTotalScrapValue) = (minScrap * 30, maxScrap * 40);
        // Power counts are 4, 5 and 6 for ids 0, 1 and 2. The indoor spawn curve below rises from
        // 0.1 at time 0 to 2, 3 and 4 at time 1.
        moon.maxEnemyPowerCount = 4 + id;
        moon.enemySpawnChanceThroughoutDay = new AnimationCurve(new Keyframe(0f, 0.1f), new Keyframe(1f, 2f + id));
        moon.dungeonFlowTypes = interiors.Select(i => new IntWithRarity { id = i.id, rarity = i.rarity }).ToArray();
        moon.spawnableScrap = new List<SpawnableItemWithRarity>
        {
            Scrap("Brass bell", 40, false), Scrap("Tea kettle", 30, false), Scrap("Iron anvil", 12, true), Scrap("Gold bar", 3 + id, false),
        };
        moon.Enemies = new List<SpawnableEnemyWithRarity> { Enemy("Hoarding bug", 50), Enemy("Snare spider", 20) };
        // Basalt, with id 1, is the only moon without the Nutcracker.
        if (id != 1) moon.Enemies.Add(Enemy("Nutcracker", 15));
        moon.OutsideEnemies = new List<SpawnableEnemyWithRarity> { Enemy("Night crawler", 30) };
        moon.DaytimeEnemies = new List<SpawnableEnemyWithRarity>();
        moon.randomWeathers = new[] { new RandomWeatherWithVariables { weatherType = LevelWeatherType.Rainy } };
        return moon;
    }

    /// <summary>
    /// Value runs from 10 to 20 times the rarity. The brass bell is worth 400 to 800, and the gold
    /// bar on Ember, at rarity 3, is worth 30 to 60.
    /// </summary>
    private static SpawnableItemWithRarity Scrap(string name, int rarity, bool twoHanded) => new SpawnableItemWithRarity
    {
        rarity = rarity,
        spawnableItem = new Item { itemName = name, minValue = 10 * rarity, maxValue = 20 * rarity, twoHanded = twoHanded },
    };

    private static SpawnableEnemyWithRarity Enemy(string name, int rarity) => new SpawnableEnemyWithRarity
    {
        rarity = rarity,
        enemyType = new EnemyType { enemyName = name, PowerLevel = 1f, MaxCount = 3, probabilityCurve = new AnimationCurve(new Keyframe(0f, 1f)) },
    };
}
