/*
 * Declares the plugin's configuration entries and the BepInEx entry point that loads them. Awake
 * stores the instance and logger, binds every ModConfig entry, and then applies all Harmony
 * patches in the assembly, so patched code can read the logger and config from its first call.
 */
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;

namespace SimpleBlackBox
{
    /// <summary>
    /// Static holders for the bound entries. Commands write their Value properties directly, so
    /// in-game toggles and the config file use the same entries.
    /// </summary>
    internal static class ModConfig
    {
        /// <summary>
        /// Each property is null until Init runs, so reading one earlier throws.
        /// </summary>
        internal static ConfigEntry<string> CommandPrefix { get; private set; } = null!;
        internal static ConfigEntry<bool> Enabled { get; private set; } = null!;
        internal static ConfigEntry<float> BufferSeconds { get; private set; } = null!;
        internal static ConfigEntry<bool> AutoReport { get; private set; } = null!;
        internal static ConfigEntry<bool> JumpFeedback { get; private set; } = null!;
        internal static ConfigEntry<string> StoredVars { get; private set; } = null!;
        internal static ConfigEntry<bool> ShowHealth { get; private set; } = null!;

        internal static void Init(ConfigFile file)
        {
            // The chat patch checks every message against this prefix and strips exactly its
            // length, so "/bb report" reaches the router as "bb report".
            CommandPrefix = file.Bind("General", "CommandPrefix", "/",
                "Prefix for chat commands (e.g. /bb).");
            // The recorder defaults to off, so nothing is buffered until it is enabled here or
            // with /bb on.
            Enabled = file.Bind("Recorder", "Enabled", false,
                "Record cruiser telemetry (10 Hz ring buffer + event log). OFF by default (Round 10) — the plugin stays silent until you ask for it. Also gates jump tracking and hitch detection. NOTE: nothing is buffered while off, so a crash before you enable it cannot be reported after the fact. Toggle in-game: /bb on|off.");
            BufferSeconds = file.Bind("Recorder", "BufferSeconds", 120f,
                "How many seconds of telemetry the ring buffer keeps.");
            AutoReport = file.Bind("Recorder", "AutoReport", false,
                "Automatically analyze and report in chat when the cruiser is destroyed or an occupant dies. OFF by default (Round 10) — use /bb report on demand. Toggle in-game: /bb auto on|off.");
            JumpFeedback = file.Bind("Jumps", "Feedback", false,
                "Print a one-line jump report in chat after every landing (distance, airtime, turbo timing, outcome). OFF by default (Round 10). Toggle in-game: /bb feedback on|off.");
            StoredVars = file.Bind("Recall", "StoredVars", "",
                "Recall variables (merged from SimpleRecall) as 'pos|name|object|planet|x,y,z|rx,ry,rz;...'. Managed in-game via /log, /move, /delete (host-only).");
            ShowHealth = file.Bind("HUD", "ShowHealth", false,
                "Show your HP number on the HUD (above the weight counter, colored by health). Not vanilla, so OFF by default, and hidden while someone without SimpleBlackBox is in the lobby. Toggle in-game: /bb hp on|off.");
        }
    }

    [BepInPlugin("local.simpleblackbox", "SimpleBlackBox", "0.1.10")]
    public class Plugin : BaseUnityPlugin
    {
        public static Plugin Instance { get; private set; } = null!;
        internal static ManualLogSource Logger { get; private set; } = null!;
        /// <summary>
        /// The Harmony id matches the plugin GUID.
        /// </summary>
        private readonly Harmony _harmony = new Harmony("local.simpleblackbox");

        private void Awake()
        {
            Instance = this;
            // The logger is stored before the patches are applied because every patch's catch
            // block writes to Plugin.Logger.
            Logger = base.Logger;
            ModConfig.Init(base.Config);
            // PatchAll applies every [HarmonyPatch] class in this assembly. It runs last so that
            // Logger and ModConfig are already set when any prefix fires.
            _harmony.PatchAll();
            Logger.LogInfo("SimpleBlackBox v0.1.10 loaded. Cruiser flight recorder armed.");
        }
    }
}
