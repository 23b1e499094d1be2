// One short test a job of ../shared/jobs.md, started the way a player starts it.
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Threading;
using HarmonyLib;
using SimpleBlackBox;
using UnityEngine;
using UnityEngine.InputSystem;
using Xunit;

/// <summary>
/// The tests drive the game through PluginTest helpers. Chat, Term and Play return the text they
/// produce, and Said returns the log, which J07 shows to hold only output since the previous read.
/// World holds the cruiser, the local player Ada, the round, the terminal, the input asset and the
/// network manager.
/// </summary>
public class JobTests : PluginTest
{
    [Fact]
    public void J01_Load_binds_the_config_applies_every_patch_and_says_loaded()
    {
        Assert.Contains("SimpleBlackBox v0.1.10 loaded.", Said());
        var cfg = File.ReadAllLines(Path.Combine(Dir, "BepInEx", "config", "local.simpleblackbox.cfg"));
        // Setting lines are those that do not start with # and contain " = ", so comments and
        // section headers drop out; exactly seven entries must be bound.
        Assert.Equal(7, cfg.Count(l => !l.StartsWith("#") && l.Contains(" = ")));
        // written counts static non-public methods marked HarmonyPrefix or HarmonyPostfix in types
        // marked HarmonyPatch. applied sums the prefixes and postfixes Harmony holds under the
        // owner id local.simpleblackbox, so equal totals mean as many patches were applied as were
        // written.
        var written = typeof(Plugin).Assembly.GetTypes().Where(t => t.IsDefined(typeof(HarmonyPatch)))
            .SelectMany(t => t.GetMethods(BindingFlags.Static | BindingFlags.NonPublic))
            .Count(m => m.IsDefined(typeof(HarmonyPrefix)) || m.IsDefined(typeof(HarmonyPostfix)));
        var applied = Harmony.GetAllPatchedMethods().Select(Harmony.GetPatchInfo)
            .Sum(i => i.Prefixes.Concat(i.Postfixes).Count(p => p.owner == "local.simpleblackbox"));
        Assert.Equal(written, applied);
    }

    [Fact]
    public void J02_Chat_commands_of_the_local_player_run_and_are_swallowed_others_pass()
    {
        // The local player's /bb is answered with the status but never echoed as Ada's chat line,
        // so the command is swallowed.
        var own = Chat("/bb");
        Assert.Contains("BlackBox: Recorder: OFF", own);
        Assert.DoesNotContain("Ada: /bb", own);
        Assert.Contains("[chat] Ada: hello", Chat("hello"));
        // playerId 1 sends the line as another player: it reaches chat as Player #1's and does not
        // switch the recorder on.
        var other = Chat("/bb on", playerId: 1);
        Assert.Contains("[chat] Player #1: /bb on", other);
        Assert.DoesNotContain("Recorder ON", other);
        // With the prefix changed to !, !bb becomes the command and /bb falls back to ordinary
        // chat; setting the config value is enough, with no reload.
        ModConfig.CommandPrefix.Value = "!";
        Assert.Contains("Recorder ON", Chat("!bb on"));
        Assert.Contains("[chat] Ada: /bb", Chat("/bb"));
    }

    [Fact]
    public void J03_Terminal_bb_shows_the_BLACKBOX_page_and_bare_subcommands_work_on_it()
    {
        var menu = Term("bb");
        Assert.Contains("[terminal] BLACKBOX", menu);
        Assert.Contains("seed scan <moon> <interior>", menu);
        Assert.Contains("[terminal] Recorder ON", Term("bb on"));
        // off is typed without bb and still works because the BLACKBOX page is open; it is
        // answered only on the terminal, not in chat.
        var bare = Term("off");
        Assert.Contains("[terminal] Recorder OFF.", bare);
        Assert.DoesNotContain("[chat]", bare);
    }

    [Fact]
    public void J04_Help_lists_every_command_and_bare_help_points_to_it()
    {
        var help = Chat("/help blackbox");
        foreach (var command in new[] { "/bb = status", "/bb report", "/bb jumps", "/bb wheels", "/bb feedback on|off", "/bb auto on|off",
                     "/bb on|off", "/bb invuln on|off", "/bb god [name] on|off", "/bb seed <number|off>", "/bb seed scan", "/bb seed dump",
                     "/bb moon <name> [seed]", "/bb hp on|off", "/bb keyspy", "/log <me|cruiser> pos", "/move", "/log list", "/delete pos" })
            Assert.Contains(command, help);
        // Plain /help shows only a pointer to the full /help blackbox list.
        Assert.Contains("SimpleBlackBox — /help blackbox", Chat("/help"));
    }

    [Fact]
    public void J05_Status_shows_recorder_samples_incidents_switches_and_shields()
    {
        Assert.Contains("Recorder: OFF — not recording, /bb report has nothing to analyze. Turn on with /bb on. · auto=off feedback=off · invuln=off god=off", Chat("/bb"));
        Chat("/bb on");
        Chat("/bb god on");
        // One second of play gives 9 to 11 samples, about ten per second, with a frame of slack
        // either way.
        Play(1f);
        Assert.Matches(@"Recorder: ON · (9|10|11) samples buffered · 0 incident\(s\) this session · auto=off feedback=off · invuln=off god=on", Chat("/bb"));
    }

    [Fact]
    public void J06_Recorder_buffers_at_least_30_s_of_samples_and_logs_who_gets_in_and_out()
    {
        Chat("/bb on");
        // BufferSeconds is set to 5, yet after 35 s the buffer holds 299 to 301 samples, which is
        // 30 s at ten per second, so the buffer never shrinks below 30 s.
        ModConfig.BufferSeconds.Value = 5f;
        World.Cruiser.currentDriver = World.Local;
        World.Cruiser.currentPassenger = World.Round.allPlayerScripts[1];
        var log = Play(0.2f);
        Assert.Contains("DRIVER IN: Ada", log);
        Assert.Contains("PASSENGER IN: Player #1", log);
        // Clearing both seats directly is enough for the next frames to log both occupants getting
        // out.
        World.Cruiser.currentDriver = World.Cruiser.currentPassenger = null;
        log = Play(35f);
        Assert.Contains("DRIVER OUT: Ada", log);
        Assert.Contains("PASSENGER OUT: Player #1", log);
        Assert.Matches(@"Recorder: ON · (299|300|301) samples", Chat("/bb"));
    }

    [Fact]
    public void J07_Game_events_are_logged_and_the_server_only_ones_stay_off_clients()
    {
        var v = World.Cruiser;
        // The velocity (3,0,4) has length √(9+16) = 5, the |v| in the expected line.
        v.CarCollisionServerRpc(new Vector3(3f, 0f, 4f), 12f);
        v.CarBumpServerRpc(new Vector3(1f, 0f, 0f));
        v.DealDamageServerRpc(4, 1);
        v.DealPermanentDamage(2, Vector3.zero);
        v.SetInternalStress(0.5f);
        v.DamagePlayerInVehicle(new Vector3(0f, 0f, 9f), 9f);
        v.ShiftToGearServerRpc((int)CarGearShift.Drive, 0);
        v.PushTruckServerRpc(Vector3.zero, Vector3.up);
        v.MagnetCarServerRpc();
        v.UseTurboBoostServerRpc();
        v.DestroyCar();
        var log = Said();
        foreach (var e in new[] { "COLLISION magn=12 vel=(3,0,4) |v|=5", "BUMP vel=(1,0,0)", "DAMAGE -4 HP (reported by client 1)", "PERMANENT DAMAGE -2",
                     "STRESS +0.5", "OCCUPANT HURT by impact magn=9", "GEAR → Drive", "PUSHED by hand", "MAGNETTED to the ship", "TURBO pressed", "DESTROYED" })
            Assert.Contains("[BlackBox] " + e, log);
        // As a client, the server-only collision and turbo events are not logged.
        World.Net.IsServer = false;
        v.CarCollisionServerRpc(Vector3.up, 3f);
        v.UseTurboBoostServerRpc();
        Assert.DoesNotContain("[BlackBox]", Said());
    }

    [Fact]
    public void J08_Report_tells_cause_factors_and_trail_and_writes_the_incident_file_or_refuses()
    {
        // With the recorder off the report refuses, and no incident_ file may exist in Files.
        Assert.Contains("Recorder is OFF — no telemetry to analyze.", Chat("/bb report"));
        Assert.False(Directory.Exists(Files) && Directory.GetFiles(Files, "incident_*").Any());
        Chat("/bb on");
        World.Cruiser.mainRigidbody.velocity = new Vector3(25f, 0f, 0f);
        Play(1f);
        // The cruiser starts at 30 HP (see J15), so 30 damage gives the cause line HP 30→0. The 25
        // m/s velocity set earlier becomes the top-speed factor.
        World.Cruiser.DealDamageServerRpc(30, 0);
        Play(0.3f);
        World.Cruiser.DestroyCar();
        var report = Chat("/bb report");
        var lines = report.Split('\n').Where(l => l.StartsWith("[chat] BlackBox:")).ToList();
        // Only BlackBox chat lines count; the range 3 to 7 allows optional lines between the
        // headline and the file pointer.
        Assert.InRange(lines.Count, 3, 7);
        Assert.Contains("⬛ Incident: manual report", lines[0]);
        Assert.Contains(lines, l => l.Contains("Cause: BATTERED TO DEATH — HP 30→0"));
        Assert.Contains(lines, l => l.Contains("Factors: top speed 25 m/s"));
        Assert.Contains(lines, l => l.Contains("Trail:") && l.Contains("DESTROYED"));
        // Exactly one incident text file must result, and the last chat line names it.
        var file = Directory.GetFiles(Files, "incident_*.txt").Single();
        Assert.Contains("Full data: " + Path.GetFileName(file), lines.Last());
        Assert.Contains("---- TELEMETRY", File.ReadAllText(file));
    }

    [Fact]
    public void J09_Auto_post_mortem_reports_a_destruction_or_death_by_itself_once_per_8_s()
    {
        Chat("/bb on");
        Chat("/bb auto on");
        World.Cruiser.currentDriver = World.Local;
        Play(0.5f);
        World.Cruiser.DestroyCar();
        Assert.Contains("⬛ Incident: the cruiser was destroyed", Said());
        // Ada dies within a second of the first auto report, so the DEATH event is logged but no
        // second incident follows: 8 s have not passed.
        World.Local.KillPlayer(CauseOfDeath.Blast);
        var early = Play(1f);
        Assert.Contains("DEATH (DRIVER): Ada cause=Blast", early);
        Assert.DoesNotContain("⬛ Incident", early);
        var bob = World.Round.allPlayerScripts[1];
        // Bob takes the passenger seat and the driver seat is emptied; Ada, already dead, leaves,
        // and no "just exited" death is logged for her.
        World.Cruiser.currentPassenger = bob;
        World.Cruiser.currentDriver = null;
        Assert.DoesNotContain("DEATH (just exited): Ada", Play(8f));
        // Bob then leaves and dies 1 s later, within 5 s of leaving and about 10 s after the first
        // report, past the 8 s wait, so an incident is reported.
        World.Cruiser.currentPassenger = null;
        Play(1f);
        bob.KillPlayer(CauseOfDeath.Crushing);
        Assert.Contains("⬛ Incident: Player #1 died (Crushing) within 5s of leaving the cruiser", Play(0.3f));
    }

    [Fact]
    public void J10_A_landed_jump_writes_a_csv_row_and_an_event_and_with_feedback_a_chat_line()
    {
        Chat("/bb on");
        Chat("/bb feedback on");
        // A seated driver in Drive makes this Ada's powered jump, and the 0.2 s of play before it
        // gives the recorder samples.
        World.Cruiser.currentDriver = World.Local;
        World.Cruiser.gear = CarGearShift.Drive;
        Play(0.2f);
        // The launch velocity (12,3,0) has length √153 ≈ 12.37 m/s, shown as 12.4 in chat and
        // 12.37 in the CSV. 12 m/s across over 0.6 s of air is 7.2 m, shown as 7m.
        var landed = Jump(0.6f, new Vector3(12f, 3f, 0f));
        Assert.Contains("[BlackBox] JUMP: 7m, air 0.60s · no turbo, landed upright", landed);
        Assert.Matches(@"BlackBox: JUMP #\d+: 7m · air 0\.60s · launch 12\.4 m/s · no turbo · landed upright", landed);
        var rows = File.ReadAllLines(Path.Combine(Files, "jumps.csv"));
        // Two rows: the header and this one jump.
        Assert.Equal(2, rows.Length);
        Assert.Matches(@",7 Ember,JUMP,Ada,0\.2,4,0,12\.37,3,Drive,,0\.6\d*,7,", rows[1]);
    }

    [Fact]
    public void J11_Jump_summary_totals_the_csv_and_gives_a_turbo_verdict_from_5_turbo_jumps()
    {
        Chat("/bb on");
        // The comma in this name puts the CSV separator inside a field; the totals must still
        // count all six jumps.
        World.Local.playerUsername = "Ada, Jr.";
        World.Cruiser.currentDriver = World.Local;
        for (var i = 0; i < 6; i++)
        {
            Play(1.5f);
            // Turbo is pressed before the first five jumps only. The sixth, 0.4+0.1·5 = 0.9 s of
            // air at 10 m/s, is the sole no-turbo jump and the best one: 9 m, with n=1.
            if (i < 5) World.Cruiser.UseTurboBoostServerRpc();
            Jump(0.4f + 0.1f * i, new Vector3(10f, 2f, 0f));
        }
        var summary = Chat("/bb jumps");
        Assert.Matches(@"Jumps on record: 6 \(\d+ this session\) · best 9m / 0\.92s air · 100% upright · 100% damage-free\.", summary);
        Assert.Contains("⭐ Your best turbo timing: -0.02s vs liftoff (top 2 jumps", summary);
        Assert.Contains("No-turbo jumps average 9m (n=1)", summary);
    }

    [Fact]
    public void J12_Wheels_shows_each_wheel_and_the_ground_below_the_cruiser_not_its_own_body()
    {
        World.Cruiser.FrontLeftWheel.isGrounded = false;
        // The stub raycast takes any collider at or below the origin as ground, so a collider on
        // the cruiser at its own height would hit at distance 0. The expected hit is Ground, 0.80
        // m below.
        Assert.Contains("Wheels: FL=0 FR=1 BL=1 BR=1 · other 0/0 grounded · ray-to-ground 0.80m (hit: Ground) · airborne=False", Chat("/bb wheels"));
    }

    [Fact]
    public void J13_Slow_frames_become_HITCH_events_with_their_context()
    {
        Chat("/bb on");
        Play(3f);
        // After 3 s of normal frames set the running average, a 70 ms frame stays under the hitch
        // threshold and a 200 ms frame crosses it.
        Engine.Step(0.07f);
        Assert.DoesNotContain("HITCH", Said());
        Engine.Step(0.2f);
        Assert.Matches(@"HITCH 200ms \(avg 1\d\.\dms\) — magnetDist 12m, magneted=False, cruiser items~1, players=1", Said());
    }

    [Fact]
    public void J14_Calls_of_the_timed_methods_taking_5_ms_or_more_become_PERF_events()
    {
        var v = World.Cruiser;
        v.StartMagneting();
        v.CollectItemsInTruck();
        Assert.DoesNotContain("PERF", Said());
        // The test uses its own Harmony id so that the finally block removes only these patches;
        // Harmony patches are process-wide and would otherwise slow later tests.
        var slow = new Harmony("test.slow");
        try
        {
            foreach (var name in new[] { "StartMagneting", "CollectItemsInTruck", "MagnetCarServerRpc" })
                slow.Patch(AccessTools.Method(typeof(VehicleController), name),
                    new HarmonyMethod(typeof(JobTests), nameof(Sleep)) { priority = Priority.Last });
            v.StartMagneting();
            v.CollectItemsInTruck();
            v.MagnetCarServerRpc();
            var log = Said();
            Assert.Contains("PERF StartMagneting took", log);
            Assert.Matches(@"PERF CollectItemsInTruck took \d+ms \(~1 item\(s\) in truck\)", log);
            Assert.Contains("PERF MagnetCarServerRpc took", log);
        }
        finally { slow.UnpatchAll("test.slow"); }
    }

    private static void Sleep() => Thread.Sleep(6);

    [Fact]
    public void J15_Cruiser_shield_blocks_damage_stress_and_destruction_and_reports_each_hit()
    {
        var v = World.Cruiser;
        Chat("/bb invuln on");
        v.DealDamageServerRpc(7, 0);
        v.DealPermanentDamage(3, Vector3.zero);
        v.SetInternalStress(0.9f);
        // Both destruction routes are tried, the RPC and the local DestroyCar, and each is
        // reported as its own block.
        v.DestroyCarServerRpc();
        v.DestroyCar();
        var said = Said();
        // The cruiser keeps its 30 HP while shielded; blocked hits log no [BlackBox] events. With
        // the shield off, 7 damage leaves 23.
        Assert.Equal(30, v.carHP);
        Assert.False(v.carDestroyed);
        Assert.Contains("BlackBox: 🛡 Cruiser shield blocked 7 damage.", said);
        Assert.Contains("BlackBox: 🛡 Cruiser shield blocked 3 permanent damage.", said);
        Assert.Contains("BlackBox: 🛡 Cruiser shield blocked its destruction.", said);
        Assert.Contains("BlackBox: 🛡 Cruiser shield blocked its destruction (local path).", said);
        Assert.DoesNotContain("[BlackBox]", said);
        Chat("/bb invuln off");
        v.DealDamageServerRpc(7, 0);
        Assert.Equal(23, v.carHP);
    }

    [Fact]
    public void J16_God_mode_blocks_the_local_players_damage_and_death_and_reports_them()
    {
        Chat("/bb god on");
        // Fall damage and a Blast death are both blocked and reported with their causes. Health
        // stays 100, then drops to 80 once god mode is off.
        World.Local.DamagePlayer(20, CauseOfDeath.Gravity, fallDamage: true);
        World.Local.KillPlayer(CauseOfDeath.Blast);
        var said = Said();
        Assert.Equal(100, World.Local.health);
        Assert.False(World.Local.isPlayerDead);
        Assert.Contains("🛡 God mode blocked 20 damage to you (Gravity, fall).", said);
        Assert.Contains("🛡 God mode blocked your death (Blast).", said);
        Chat("/bb god off");
        World.Local.DamagePlayer(20);
        Assert.Equal(80, World.Local.health);
    }

    [Fact]
    public void J17_Seed_shows_forces_and_releases_the_landing_seed()
    {
        // Forcing seed 77 sets the round's override flag and number, and off clears the flag.
        Assert.Contains("Last seed: 4242. Next landing: random.", Chat("/bb seed"));
        Assert.Contains("Next landings are FORCED to seed 77 until /bb seed off.", Chat("/bb seed 77"));
        Assert.True(World.Round.overrideRandomSeed);
        Assert.Equal(77, World.Round.overrideSeedNumber);
        Assert.Contains("Seed override OFF.", Chat("/bb seed off"));
        Assert.False(World.Round.overrideRandomSeed);
    }

    [Fact]
    public void J18_Moon_dump_writes_every_moons_data()
    {
        Assert.Contains("Wrote 3 moons to BepInEx/config/SimpleBlackBox/moons.txt.", Chat("/bb seed dump"));
        var dump = File.ReadAllText(Path.Combine(Files, "moons.txt"));
        // One MOON line for each of the test world's three moons.
        Assert.Equal(3, Regex.Matches(dump, "^MOON\t", RegexOptions.Multiline).Count);
        foreach (var line in new[] { "MOON\t2\t85 Tundra\tscrap 12-18", "INTERIOR\t4\tLevel3Flow\trarity 50", "SCRAP\tIron anvil\trarity 12",
                     "INSIDE\tNutcracker\trarity 15", "OUTSIDE\tNight crawler", "CURVE\tinsideChance\t0|0.1|", "WEATHER\tRainy" })
            Assert.Contains(line, dump);
    }

    [Fact]
    public void J19_Seed_scan_finds_seeds_of_the_interior_over_frames_in_chat_on_the_terminal_and_in_seeds_txt()
    {
        World.Terminal.terminalInUse = true;
        // Scan results arrive over later frames, which Play(1f) collects; the final 3 asks for
        // three seeds.
        var said = Chat("/bb seed scan ember mansion 3") + Play(1f);
        // Mansion has weight 40 of 200+40+60 = 300, hence 13.3% of seeds.
        Assert.Contains("BlackBox: 7 Ember · Mansion (13.3% of seeds) · scrap range 8-11", said);
        var seeds = Regex.Matches(said, @"BlackBox: (\d+):\d+  (\d+):\d+  (\d+):\d+").Cast<Match>().Single()
            .Groups.Cast<Group>().Skip(1).Select(g => int.Parse(g.Value)).ToList();
        foreach (var seed in seeds)
            Assert.Equal(1, RoundManager.Instance.GetRandomWeightedIndex(new[] { 200, 40, 60 }, new System.Random(seed)));
        Assert.Contains("[terminal] (seed results - also in seeds.txt)", said);
        var file = File.ReadAllText(Path.Combine(Files, "seeds.txt"));
        // seeds.txt lists each seed followed by a tab, the interior index 1 and a tab.
        Assert.All(seeds, s => Assert.Contains(s + "\t1\t", file));
    }

    [Fact]
    public void J20_Moon_lists_the_moons_and_routes_for_free_in_orbit()
    {
        Assert.Contains("Moons: > Ember, Basalt, Tundra", Chat("/bb moon"));
        // Routing completes over frames. Level id 2 is Tundra, as in moons.txt, and group credits
        // stay at 60.
        var routed = Chat("/bb moon tundra") + Play(0.5f);
        Assert.Contains("Routed to Tundra for free (credits still $60).", routed);
        Assert.Equal(2, World.Round.currentLevelID);
        Assert.Equal(60, World.Terminal.groupCredits);
    }

    [Fact]
    public void J21_Key_spy_logs_every_action_performed_for_15_s()
    {
        Assert.Contains("Key spy ON for 15s", Chat("/bb keyspy"));
        var jump = World.Input.First(a => a.name == "Jump");
        jump.Perform(new InputControl("<Keyboard>/space"));
        Assert.Contains("[KeySpy] 'Movement/Jump' performed via <Keyboard>/space", Said());
        // After 15.1 s the spy has switched itself off, so a later press logs nothing.
        Assert.Contains("Key spy off — check the log.", Play(15.1f));
        jump.Perform(new InputControl("<Keyboard>/space"));
        Assert.DoesNotContain("KeySpy", Said());
    }

    [Fact]
    public void J22_HP_counter_shows_health_coloured_and_hides_when_off_or_dead()
    {
        Play(0.1f);
        Assert.DoesNotContain(UnityEngine.Object.FindObjectsByType<TMPro.TextMeshProUGUI>(FindObjectsSortMode.None), t => t.name == "SimpleBB_HpCounter");
        Chat("/bb hp on");
        Play(0.1f);
        var hp = HpCounter();
        Assert.Equal("100 hp", hp.text);
        Assert.Empty(hp.GetComponentsInChildren<Animator>());
        World.Local.DamagePlayer(75);
        Play(0.1f);
        // 75 damage from 100 leaves 25; the colour follows health, with green at 0.535 for this
        // value.
        Assert.Equal("25 hp", hp.text);
        Assert.Equal(0.535f, hp.color.g, 3);
        Chat("/bb hp off");
        Play(0.1f);
        // Turning the counter off deactivates it rather than destroying it; death hides it the
        // same way even while hp is on.
        Assert.False(hp.gameObject.activeSelf);
        Chat("/bb hp on");
        World.Local.KillPlayer();
        Play(0.1f);
        Assert.False(hp.gameObject.activeSelf);
    }

    [Fact]
    public void J23_Recall_stores_moves_back_lists_and_deletes_positions_kept_across_restarts()
    {
        Assert.Contains("Stored pos a: me @ 7 Ember (3,0,2).", Chat("/log me pos a"));
        Assert.Contains("Stored pos b: cruiser @ 7 Ember (0,0.8,0).", Chat("/log cruiser pos b"));
        var list = Chat("/log list");
        Assert.Contains("pos a — me @ 7 Ember (3,0,2)", list);
        Assert.Contains("pos b — cruiser @ 7 Ember (0,0.8,0)", list);
        World.Local.transform.position = new Vector3(50f, 0f, 50f);
        Assert.Contains("Moved you to pos a (3,0,2).", Chat("/move me pos a"));
        Assert.Equal(3f, World.Local.transform.position.x);
        World.Cruiser.transform.position = new Vector3(20f, 0.8f, 5f);
        Chat("/move cruiser pos b");
        // /move me acts at once, while the cruiser's move only completes on the next frames.
        Assert.Contains("Moved the cruiser to pos b (0,0.8,0).", Play(0.1f));
        Assert.Equal(0f, World.Cruiser.transform.position.x);
        Assert.Contains("Deleted pos b.", Chat("/delete pos b"));
        // After Restart, pos a is still listed, so positions are kept across it, and the deleted
        // pos b stays gone.
        Restart();
        list = Chat("/log list");
        Assert.Contains("pos a — me @ 7 Ember (3,0,2)", list);
        Assert.DoesNotContain("pos b", list);
    }

    [Fact]
    public void J24_Commands_and_the_HP_counter_wait_until_everyone_in_the_lobby_has_the_plugin()
    {
        Chat("/bb hp on");
        Play(0.1f);
        var hp = HpCounter();
        // Player 1 becomes a controlled player who has not announced the plugin, so chat and
        // terminal commands refuse and the counter hides.
        World.Round.allPlayerScripts[1].isPlayerControlled = true;
        Assert.Contains("SimpleBlackBox is a testing tool: its commands are off while someone without SimpleBlackBox is in the lobby.", Chat("/bb"));
        Assert.Contains("[terminal] SimpleBlackBox is a testing tool", Term("bb"));
        Play(0.1f);
        Assert.False(hp.gameObject.activeSelf);
        // Once player 1 announces the plugin, commands answer again and the counter shows on the
        // next frame.
        Announce(1);
        Assert.Contains("Recorder: OFF", Chat("/bb"));
        Play(0.1f);
        Assert.True(hp.gameObject.activeSelf);
    }
}
