// The rules, branches and error paths the jobs rest on, related cases grouped.
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using SimpleBlackBox;
using SimpleBlackBox.Core;
using SimpleBlackBox.Features;
using Unity.Netcode;
using UnityEngine;
using Xunit;

/// <summary>
/// Each fact starts from the base class's fresh folder and rebuilt world, so files and config
/// written here never reach another test.
/// </summary>
public class RuleTests : PluginTest
{
    [Fact]
    public void Recorder_derives_events_at_their_thresholds()
    {
        // Samples are taken only while the recorder is on, so nothing below would print without
        // it.
        Chat("/bb on");
        var v = World.Cruiser;
        // Sets the cruiser's velocity and waits for exactly one new sample, so the returned text
        // belongs to that speed alone.
        string With(float speed, float velY = 0f)
        {
            v.mainRigidbody.velocity = new Vector3(speed, velY, 0f);
            return NextSample();
        }
        // A 10 m/s baseline, so the next sample is judged against a known previous one.
        With(10f);
        // 79 m/s prints no TELEPORT and 81 does, so the threshold lies between them.
        Assert.DoesNotContain("TELEPORT", With(79f));
        Assert.Contains("TELEPORT detected", With(81f));
        // 10→10 and 10→5 stay silent while 10→2 below reports HARD STOP with both speeds, so a 5
        // m/s drop is too small and an 8 m/s drop is enough.
        Assert.DoesNotContain("HARD STOP", With(10f) + With(10f) + With(5f));
        With(10f);
        Assert.Contains("HARD STOP: 10→2 m/s", With(2f));
        // A descent of -11 m/s followed by -2 is not a landing; after -13 the next sample reports
        // LANDED with -13 as the peak.
        Assert.DoesNotContain("LANDED", With(0f, -11f) + With(0f, -2f));
        With(0f, -13f);
        Assert.Contains("LANDED after fall (peak descent -13 m/s)", With(0f, -2.5f));
        // Rolled 90° about z, the cruiser's up vector lies flat, which the message prints as up=0.
        v.transform.eulerAngles = new Vector3(0f, 0f, 90f);
        Assert.Contains("ROLLOVER (up=0)", NextSample());
        v.transform.eulerAngles = Vector3.zero;
        Assert.Contains("UPRIGHT again", NextSample());
        v.underExtremeStress = true;
        v.lastStressType = "Magnet";
        Assert.Contains("EXTREME STRESS began (stress=0, type=Magnet)", NextSample());
        v.underExtremeStress = false;
        Assert.Contains("extreme stress eased", NextSample());
        // The world's cruiser starts at 30 HP, so setting 25 yields the change line "HP 30→25".
        v.carHP = 25;
        Assert.Contains("HP 30→25", NextSample());
    }

    [Fact]
    public void Analyzer_names_the_cause_and_explains_the_trigger_words()
    {
        Chat("/bb on");
        Chat("/bb auto on");
        var v = World.Cruiser;
        // The death reports name the seat, so the local player must be in it before the samples
        // build up.
        v.currentDriver = World.Local;
        NextSample();
        // 12 m/s then 0 leaves a HARD STOP record for the Inertia report to quote.
        v.mainRigidbody.velocity = new Vector3(12f, 0f, 0f);
        NextSample();
        v.mainRigidbody.velocity = Vector3.zero;
        NextSample();
        World.Local.KillPlayer(CauseOfDeath.Inertia);
        var inertia = NextSample();
        Assert.Contains("Inertia = sudden stop: the truck went 12 m/s", inertia);
        Assert.Contains("Impact record: HARD STOP: 12→0 m/s", inertia);
        // Nine seconds of frames separate the incidents, as the base class also steps the clock at
        // startup because of the analyzer's cooldown.
        Play(9f);
        var bob = World.Round.allPlayerScripts[1];
        v.currentPassenger = bob;
        NextSample();
        // A -15 m/s sample followed by 0 leaves the LANDED record the Gravity report quotes, along
        // with its peak.
        v.mainRigidbody.velocity = new Vector3(0f, -15f, 0f);
        NextSample();
        v.mainRigidbody.velocity = Vector3.zero;
        NextSample();
        bob.KillPlayer(CauseOfDeath.Gravity);
        var gravity = NextSample();
        Assert.Contains("⬛ Incident: Player #1 died in the passenger seat (Gravity)", gravity);
        Assert.Contains("Gravity = the fall did it: peak descent -15 m/s", gravity);
        Assert.Contains("Landing record: LANDED after fall", gravity);
        Play(9f);
        v.underExtremeStress = true;
        v.lastStressType = "Magnet";
        // Two samples under stress give a measured stress time, which the pattern expects to be a
        // fraction of a second.
        NextSample();
        NextSample();
        v.DestroyCar();
        // DestroyCar prints straight away, so the output is read without playing more frames.
        var exploded = Said();
        Assert.Matches(@"Cause: EXPLODED FROM STRESS — under extreme stress for 0\.\ds before detonating\.", exploded);
        Assert.Contains("Stress source(s) the game recorded: Magnet.", exploded);
    }

    [Fact]
    public void A_bounce_under_the_minimum_airtime_and_a_magnet_pull_write_no_jump()
    {
        Chat("/bb on");
        var v = World.Cruiser;
        v.currentDriver = World.Local;
        // A few grounded frames with a driver before the wheels leave the ground.
        Play(0.2f);
        // 0.15 s in the air falls under the minimum airtime.
        Assert.DoesNotContain("JUMP", Jump(0.15f, new Vector3(12f, 3f, 0f)));
        var frames = 0;
        // The magnet flag turns on from the 21st frame, about a third of a second into the 0.8 s
        // flight, and that flight is not written either.
        Assert.DoesNotContain("JUMP", Jump(0.8f, new Vector3(12f, 3f, 0f), () => v.magnetedToShip = ++frames > 20));
        Assert.False(File.Exists(Path.Combine(Files, "jumps.csv")));
    }

    [Fact]
    public void Jump_summary_skips_old_schema_rows_and_wants_5_turbo_jumps_for_a_verdict()
    {
        // The folder is made by hand so a jumps file can exist before the plug-in writes one.
        Directory.CreateDirectory(Files);
        const string row = "2026-01-01 00:00:00,7 Ember,JUMP,Ada,0,4,0,12,3,Drive,-0.1,0.6,8,0,12,3,1,1,0,0";
        // The truncated row has one field fewer than the others (19 against 20) and is skipped, so
        // 4 rows are counted; all 4 are turbo jumps, one short of the 5 needed for a verdict.
        File.WriteAllLines(Path.Combine(Files, "jumps.csv"), new[] { "header", row.Substring(0, row.LastIndexOf(',')), row, row, row, row });
        var summary = Chat("/bb jumps");
        Assert.Contains("Jumps on record: 4 (", summary);
        Assert.Contains("Turbo-timing model needs more data: 4 turbo jump(s) recorded, want 5+.", summary);
    }

    [Fact]
    public void Host_only_commands_are_refused_on_a_client()
    {
        // Clearing IsHost alone is enough to make both command families refuse, and neither the
        // seed override nor the stored vars change.
        World.Net.IsHost = false;
        Assert.Contains("/bb seed is host-only", Chat("/bb seed 5"));
        Assert.False(World.Round.overrideRandomSeed);
        Assert.Contains("Recall commands (/log /move /delete) are host-only.", Chat("/log me pos a"));
        Assert.Equal("", ModConfig.StoredVars.Value);
    }

    [Fact]
    public void God_mode_by_name_needs_exactly_one_match_and_shields_only_the_local_player()
    {
        var (bob, bobby) = (World.Round.allPlayerScripts[1], World.Round.allPlayerScripts[2]);
        (bob.playerUsername, bobby.playerUsername) = ("Bob Stone", "Bobby");
        bob.isPlayerControlled = bobby.isPlayerControlled = true;
        // Both peers are announced as running the plug-in, yet Bobby is still refused below,
        // because only the local player can be shielded.
        Announce(1);
        Announce(2);
        Assert.Contains("No player matching \"zed\".", Chat("/bb god zed on"));
        // "bob" matches both names, so nothing is picked; "bobby" matches one name, which is a
        // remote player.
        Assert.Contains("Ambiguous: Bob Stone, Bobby. Be more specific.", Chat("/bb god bob on"));
        Assert.Contains("Can't shield Bobby from here", Chat("/bb god bobby on"));
        Assert.False(TestShield.GodMode);
        Assert.Contains("God mode ON for you", Chat("/bb god a da on"));
        // Bob was not shielded: 30 damage takes him from 100 to 70.
        bob.DamagePlayer(30);
        Assert.Equal(70, bob.health);
    }

    [Fact]
    public void Tournament_mode_refuses_commands_and_lets_shielded_damage_through_until_it_ends()
    {
        // The tournament flag arrives as a named message sent to the server, as a host would send
        // it.
        void Tournament(bool on) => Send(World.Net, TournamentGate.Message, NetworkManager.ServerClientId, w => w.WriteValueSafe(on));
        Chat("/bb invuln on");
        Chat("/bb god on");
        Tournament(true);
        try
        {
            Assert.Contains("Tournament mode: mod commands are off until the run ends.", Chat("/bb"));
            // Inside a tournament the terminal word "bb" prints nothing at all.
            Assert.Equal("", Term("bb"));
            World.Cruiser.DealDamageServerRpc(5, 0);
            World.Cruiser.DealPermanentDamage(2, Vector3.zero);
            World.Cruiser.DestroyCar();
            World.Local.DamagePlayer(10);
            // Invulnerability no longer holds: 30 - 5 - 2 = 23 HP, and God mode lets 10 through,
            // 100 → 90; the recorder still logs each hit.
            Assert.Equal(23, World.Cruiser.carHP);
            Assert.Equal(90, World.Local.health);
            var said = Said();
            foreach (var e in new[] { "DAMAGE -5 HP", "PERMANENT DAMAGE -2", "DESTROYED" })
                Assert.Contains("[BlackBox] " + e, said);
        }
        finally { Tournament(false); }
        // Once the tournament ends, /bb answers with the status again.
        Assert.Contains("Recorder: OFF", Chat("/bb"));
    }

    [Fact]
    public void On_a_client_the_plugin_announces_itself_and_the_gate_follows_the_hosts_list()
    {
        World.Net.IsServer = World.Net.IsHost = false;
        World.Net.LocalClientId = World.Local.actualClientId = 2;
        var hostSlot = World.Round.allPlayerScripts[1];
        hostSlot.isPlayerControlled = true;
        // The host's player slot has client id 0, matching the peer below.
        hostSlot.actualClientId = 0;
        var host = Peer(0, host: true);
        string heard = null;
        host.CustomMessagingManager.RegisterNamedMessageHandler(SuiteAnnounce.Message, (sender, payload) =>
        {
            payload.ReadValueSafe(out string guid);
            heard = sender + " " + guid;
        });
        // After a little over three seconds of frames, client 2 has sent its announcement with the
        // plug-in's id.
        Play(3.1f);
        Assert.Equal("2 local.simpleblackbox", heard);
        // Until the host sends its list, /bb answers with the testing-tool notice instead of the
        // status.
        Assert.Contains("testing tool", Chat("/bb"));
        // A list that holds client 2 opens the gate for this client.
        Send(host, SuiteAnnounce.Message, 2, w => w.WriteValueSafe(new ulong[] { 0, 2 }));
        Assert.Contains("Recorder: OFF", Chat("/bb"));
    }

    [Fact]
    public void Seed_predictions_add_the_mineshafts_6_and_find_single_items_meteors_infestations_and_fog()
    {
        // Scan results arrive over frames, so three seconds are played after the command.
        string Scan(string args) => Chat("/bb seed scan ember any " + args) + Play(3f);
        // Picks each "seed:16" hit; all three carry the S suffix.
        var shaft = Regex.Matches(Scan("3 scrap 16"), @"(?<=BlackBox: |  )\d+:16\S*").Select(m => m.Value).ToList();
        Assert.Equal(3, shaft.Count);
        Assert.All(shaft, hit => Assert.EndsWith("S", hit));
        Assert.Equal(2, Regex.Matches(Scan("2 single gold"), @"BlackBox: \d+: all Gold bar").Count);
        Assert.Equal(2, Regex.Matches(Scan("2 meteor"), @"BlackBox: \d+: meteors \d{1,2}:\d\d[AP]M").Count);
        // The times are linear in the day fraction: 0.25 of the day is 4 h, so a day is 16 h from
        // 8:00AM; 0.05 gives 48 min (8:48AM) and 0.79 gives 12 h 38 min (8:38PM).
        Assert.Equal(("8:48AM", "12:48PM", "8:38PM"), (SeedTool.DayTime(0.05f), SeedTool.DayTime(0.3f), SeedTool.DayTime(0.79f)));
        Assert.Equal(2, Regex.Matches(Scan("2 infest nut"), @"BlackBox: \d+: Nutcracker infestation").Count);
        Assert.Equal(2, Regex.Matches(Scan("2 fog"), @"\d+:\d+~").Count);
    }

    [Fact]
    public void Seed_scan_refuses_what_cannot_be_found()
    {
        Assert.Contains("7 Ember rolls 8-11 scrap (+6 in the mineshaft), so 30 can't happen.", Chat("/bb seed scan ember any scrap 30"));
        Assert.Contains("No scrap called \"spoon\" spawns on 7 Ember.", Chat("/bb seed scan ember any single spoon"));
        Assert.Contains("Nutcrackers don't spawn on 21 Basalt, so no nutcracker infestation.", Chat("/bb seed scan basalt any infest nut"));
        Assert.Contains("7 Ember interiors: Facility, Mansion, Mineshaft. None match \"castle\".", Chat("/bb seed scan ember castle"));
        // A refused scan writes no seeds file.
        Assert.False(File.Exists(Path.Combine(Files, "seeds.txt")));
    }

    [Fact]
    public void Moon_lookup_prefers_the_exact_name_takes_a_trailing_seed_and_routes_only_from_orbit()
    {
        // "ember" starts one name and ends the other; the exact word wins, so level 1 is picked
        // and the trailing 12 becomes the seed.
        World.Round.levels[0].PlanetName = "7 Emberton";
        World.Round.levels[1].PlanetName = "21 Ember";
        Assert.Contains("Routed to Ember for free, seed 12", Chat("/bb moon ember 12") + Play(0.3f));
        Assert.Equal((1, 12), (World.Round.currentLevelID, World.Round.overrideSeedNumber));
        Assert.Contains("Already at Ember.", Chat("/bb moon ember"));
        World.Round.inShipPhase = false;
        Assert.Contains("Routing only works in orbit.", Chat("/bb moon tundra"));
        World.Round.inShipPhase = true;
        World.Net.IsHost = false;
        Assert.Contains("Routing to Tundra; the seed has to be set by the host (/bb seed 5).", Chat("/bb moon tundra 5"));
        // On a client the route goes through, but the seed stays at the host's 12.
        Assert.Equal(12, World.Round.overrideSeedNumber);
    }

    [Fact]
    public void Recall_refuses_other_moons_unknown_words_and_a_busy_cruiser_and_reads_the_config_text()
    {
        Chat("/log me pos a");
        Chat("/log cruiser pos c");
        World.Round.currentLevel = World.Round.levels[1];
        // Each recall keeps the moon it was logged on, and moving on a different moon is refused.
        Assert.Contains("pos a was recorded on 7 Ember — you're on 21 Basalt. Refusing (terrain differs).", Chat("/move me pos a"));
        World.Round.currentLevel = World.Round.levels[0];
        Assert.Contains("Unknown property \"rot\" — supported: pos.", Chat("/log me rot a"));
        Assert.Contains("Unknown object \"boat\" — use me or cruiser.", Chat("/move boat pos a"));
        var v = World.Cruiser;
        v.transform.position = new Vector3(9f, 0.8f, 9f);
        v.currentPassenger = World.Round.allPlayerScripts[1];
        Assert.Contains("Someone is in the cruiser", Chat("/move cruiser pos c"));
        v.currentPassenger = null;
        v.magnetedToShip = true;
        Assert.Contains("The cruiser is magnetted to the ship", Chat("/move cruiser pos c"));
        v.magnetedToShip = false;
        v.carDestroyed = true;
        Assert.Contains("The cruiser is destroyed.", Chat("/move cruiser pos c") + Play(0.1f));
        // None of the refused moves touched the cruiser, so it is still at x = 9.
        Assert.Equal(9f, v.transform.position.x);
        // Entries are split by ';' and fields by '|'; "garbage" and the entry with only two
        // coordinates are dropped, so just "pos x" is listed.
        ModConfig.StoredVars.Value = "pos|x|me|7 Ember|1.5,2,3|0,90,0;garbage;pos|y|me|7 Ember|1,2|0,0,0";
        var list = Chat("/log list");
        Assert.Contains("pos x — me @ 7 Ember (1.5,2,3)", list);
        Assert.Single(Regex.Matches(list, "BlackBox: pos "));
    }

    [Fact]
    public void A_word_on_the_terminal_that_is_not_ours_stays_the_games()
    {
        // Clears earlier output so each Term result holds only its own reply.
        Said();
        Assert.Equal("", Term("report"));
        Assert.Contains("BLACKBOX", Term("bb"));
        Assert.Equal("", Term("moon"));
        // Neither the words the game keeps nor the plug-in's own "bb" created the config folder.
        Assert.False(Directory.Exists(Files));
    }
}
