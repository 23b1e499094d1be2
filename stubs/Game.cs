// Stand-in for the game's own classes: the HUD and its chat, the round and its moons, the terminal,
// the players, the cruiser, and the level data the seed tools read. Fields and empty bodies, except
// where a job needs the game to act: chat lines are printed, damage lowers HP, DestroyCar and
// KillPlayer mark their target, the ship can be routed, the terminal submits, and weighted picks
// are drawn. Methods that src/ patches carry the game's parameter names and are never inlined.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using GameNetcodeStuff;
using TMPro;
using UnityEngine;
using UnityEngine.InputSystem;

public enum CauseOfDeath { Unknown, Gravity, Blast, Crushing, Inertia }

public enum CarGearShift { Park = 1, Drive = 3 }

public enum LevelWeatherType { None, Rainy }

public class HUDManager : MonoBehaviour
{
    public static HUDManager Instance { get; private set; }
    public TextMeshProUGUI weightCounter;

    private void Awake() => Instance = this;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Update() { }

    /// <summary>Shows a line in this machine's chat: printed, without its colour tags.</summary>
    public void AddChatMessage(string chatMessage, string nameOfUserWhoTyped = "", int playerWhoSent = -1, bool dontRepeat = false)
    {
        var text = Regex.Replace(chatMessage, "</?color[^>]*>", "");
        Console.WriteLine("[chat] " + (string.IsNullOrEmpty(nameOfUserWhoTyped) ? "" : nameOfUserWhoTyped + ": ") + text);
    }

    /// <summary>A player's chat line, shown with the sender's name as the host passes it on.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void AddTextToChatOnServer(string chatMessage, int playerId = -1)
    {
        var players = StartOfRound.Instance?.allPlayerScripts;
        // A negative or out-of-range id gives no sender name. The line is printed only on this
        // machine, while the game sends a player's chat line through the server to every player.
        var sender = players != null && playerId >= 0 && playerId < players.Length ? players[playerId].playerUsername : "";
        AddChatMessage(chatMessage, sender, playerId);
    }

    /// <summary>
    /// Printed on this machine without a sender name. In the game this goes to the server, which
    /// shows the line to all players.
    /// </summary>
    public void AddTextMessageServerRpc(string chatMessage) => AddChatMessage(chatMessage);
}

public class GameNetworkManager : MonoBehaviour
{
    public static GameNetworkManager Instance { get; private set; }
    public PlayerControllerB localPlayerController;

    private void Awake() => Instance = this;
}

public class IngamePlayerSettings : MonoBehaviour
{
    public static IngamePlayerSettings Instance { get; private set; }
    public PlayerInput playerInput;

    private void Awake() => Instance = this;
}

public class StartOfRound : MonoBehaviour
{
    public static StartOfRound Instance { get; private set; }
    public PlayerControllerB[] allPlayerScripts;
    public SelectableLevel[] levels;
    public SelectableLevel currentLevel;
    public int currentLevelID;
    public bool inShipPhase, travellingToNewLevel, shipIsLeaving;
    public bool overrideRandomSeed;
    public int overrideSeedNumber, randomMapSeed;
    public int collidersAndRoomMaskAndDefault;
    public Transform magnetPoint;
    public int connectedPlayersAmount;

    private void Awake() => Instance = this;

    /// <summary>
    /// Start is empty in this stub, so none of the game's round setup runs when World.Build calls
    /// it.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Start() { }

    /// <summary>Takes the ship to the level and sets the group's credits to the amount sent.</summary>
    public void ChangeLevelServerRpc(int levelID, int newGroupCreditsAmount)
    {
        currentLevel = levels.First(l => l != null && l.levelID == levelID);
        currentLevelID = levelID;
        var terminal = FindObjectOfType<Terminal>();
        if (terminal != null) terminal.groupCredits = newGroupCreditsAmount;
    }
}

public class RoundManager : MonoBehaviour
{
    public static RoundManager Instance { get; private set; }
    public int minEnemiesToSpawn, minOutsideEnemiesToSpawn;
    public int hourTimeBetweenEnemySpawnBatches;
    public float scrapAmountMultiplier = 1f;
    public IndoorMapType[] dungeonFlowTypes;

    private void Awake() => Instance = this;

    /// <summary>An index drawn in proportion to its positive weight; -1 when no weight is positive.</summary>
    public int GetRandomWeightedIndex(int[] weights, System.Random randomSeed)
    {
        var total = weights.Where(w => w > 0).Sum();
        if (total <= 0) return -1;
        var pick = randomSeed.NextDouble() * total;
        for (var i = 0; i < weights.Length; i++)
        {
            if (weights[i] <= 0) continue;
            pick -= weights[i];
            if (pick < 0) return i;
        }
        return Array.FindLastIndex(weights, w => w > 0);
    }
}

public class TimeOfDay : MonoBehaviour
{
    public static TimeOfDay Instance { get; private set; }
    public float lengthOfHours;
    public int numberOfHours;
    public float totalTime;

    private void Awake() => Instance = this;
}

public class TerminalNode : ScriptableObject
{
    public string displayText = "";
    public bool clearPreviousText;
    public int maxCharactersToType;
}

public class Terminal : MonoBehaviour
{
    public TMP_InputField screenText;
    public int textAdded;
    public TerminalNode currentNode;
    public int groupCredits;
    public bool terminalInUse;

    public string RemovePunctuation(string s) => new string(s.Where(c => !char.IsPunctuation(c)).ToArray());

    /// <summary>The game's own terminal words are not in this stand-in: nothing is parsed.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public TerminalNode ParsePlayerSentence() => null;

    /// <summary>The player types a sentence and presses enter.</summary>
    public void OnSubmit(string sentence)
    {
        screenText.text += sentence;
        textAdded = sentence.Length;
        LoadNewNode(ParsePlayerSentence());
    }

    /// <summary>Shows the node: printed, one line of the screen at a time.</summary>
    public void LoadNewNode(TerminalNode node)
    {
        if (node == null) return;
        currentNode = node;
        screenText.text = (node.clearPreviousText ? "" : screenText.text) + node.displayText;
        textAdded = 0;
        Console.WriteLine("[terminal] " + node.displayText.Trim().Replace("\n", "\n[terminal] "));
    }
}

public class GrabbableObject : MonoBehaviour { }

public class VehicleController : MonoBehaviour
{
    public Rigidbody mainRigidbody;
    public float steeringInput;
    public bool brakePedalPressed;
    public CarGearShift gear = CarGearShift.Park;
    public float EngineRPM;
    public int carHP = 30;
    public float carStress;
    public string lastStressType;
    public bool underExtremeStress, syncedExtremeStress;
    public bool ignitionStarted;
    public bool magnetedToShip;
    public int turboBoosts;
    public PlayerControllerB currentDriver, currentPassenger;
    public bool carDestroyed;
    public WheelCollider FrontLeftWheel, FrontRightWheel, BackLeftWheel, BackRightWheel;
    public WheelCollider[] otherWheels;
    public Vector3 syncedPosition;
    public Quaternion syncedRotation;

    public void SyncCarPositionClientRpc(Vector3 carPosition, Vector3 carRotation, float steeringInput, float engineSpeed) { }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void CarCollisionServerRpc(Vector3 vel, float magn) { }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void CarBumpServerRpc(Vector3 vel) { }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void DealDamageServerRpc(int amount, int sentByClient) => carHP -= amount;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void DealPermanentDamage(int damageAmount, Vector3 damagePosition = default) => carHP -= damageAmount;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetInternalStress(float carStressIncrease = 0f) { }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void DamagePlayerInVehicle(Vector3 vel, float magnitude) { }

    /// <summary>
    /// Only sets the flag in this stub. The game's DestroyCar also carries out the car's
    /// destruction, such as its explosion.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void DestroyCar() => carDestroyed = true;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void DestroyCarServerRpc() { }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ShiftToGearServerRpc(int setGear, int playerId) { }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void PushTruckServerRpc(Vector3 pos, Vector3 dir) { }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void MagnetCarServerRpc() { }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UseTurboBoostServerRpc() { }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void StartMagneting() { }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void CollectItemsInTruck() { }
}

public class SelectableLevel : ScriptableObject
{
    public string PlanetName = "";
    public int levelID;
    public int minScrap, maxScrap;
    public int minTotalScrapValue, maxTotalScrapValue;
    public int spawnProbabilityRange;
    public float maxEnemyPowerCount, maxOutsideEnemyPowerCount, maxDaytimeEnemyPowerCount;
    public int maxOutsideDiversityPowerCount;
    public float daytimeEnemiesProbabilityRange;
    public SpecialEnemyRarity specialEnemyRarity;
    public AnimationCurve enemySpawnChanceThroughoutDay, outsideEnemySpawnChanceThroughDay, daytimeEnemySpawnChanceThroughDay;
    public IntWithRarity[] dungeonFlowTypes;
    public List<SpawnableItemWithRarity> spawnableScrap;
    public List<SpawnableEnemyWithRarity> Enemies, OutsideEnemies, DaytimeEnemies;
    public RandomWeatherWithVariables[] randomWeathers;
}

public class SpecialEnemyRarity
{
    public EnemyType overrideEnemy;
    public int percentageChance;
}

public class IntWithRarity
{
    public int id;
    public int rarity;
}

public class Item : ScriptableObject
{
    public string itemName = "";
    public int minValue, maxValue;
    public bool twoHanded;
}

public class SpawnableItemWithRarity
{
    public Item spawnableItem;
    public int rarity;
}

public class EnemyType : ScriptableObject
{
    public string enemyName = "";
    public float PowerLevel;
    public int MaxCount;
    public int DiversityPowerLevel;
    public int spawnInGroupsOf;
    public bool spawningDisabled;
    public bool useNumberSpawnedFalloff;
    public bool requireNestObjectsToSpawn;
    public bool increasedChanceInterior;
    public AnimationCurve probabilityCurve, numberSpawnedFalloff;
}

public class SpawnableEnemyWithRarity
{
    public EnemyType enemyType;
    public int rarity;
}

public class RandomWeatherWithVariables
{
    public LevelWeatherType weatherType;
}

public class IndoorMapType
{
    public DunGen.Graph.DungeonFlow dungeonFlow;
}

namespace DunGen.Graph
{
    public class DungeonFlow : ScriptableObject { }
}

namespace GameNetcodeStuff
{
    public class PlayerControllerB : MonoBehaviour
    {
        public ulong playerClientId, actualClientId;
        public bool isPlayerControlled;
        public string playerUsername = "";
        public int health = 100;
        public bool isPlayerDead;
        public CauseOfDeath causeOfDeath;

        public void TeleportPlayer(Vector3 pos, bool withRotation, float rot, bool allowInteractTrigger, bool enableController)
        {
            transform.position = pos;
            if (withRotation) transform.eulerAngles = new Vector3(0f, rot, 0f);
        }

        /// <summary>
        /// Only lowers health, floored at 0. The game kills a player whose health reaches zero, but
        /// here isPlayerDead stays false until KillPlayer is called.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void DamagePlayer(int damageNumber, CauseOfDeath causeOfDeath = CauseOfDeath.Unknown, bool fallDamage = false) =>
            health = Math.Max(0, health - damageNumber);

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void KillPlayer(CauseOfDeath causeOfDeath = CauseOfDeath.Unknown)
        {
            isPlayerDead = true;
            this.causeOfDeath = causeOfDeath;
            health = 0;
        }
    }
}
