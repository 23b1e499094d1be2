using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Text;
using BepInEx;
using GameNetcodeStuff;
using SimpleBlackBox.Core;
using Unity.Netcode;
using UnityEngine;

namespace SimpleBlackBox.Features;

/// <summary>
/// Rolling flight recorder: samples the cruiser's state at 10 Hz into a bounded ring buffer and
/// derives discrete events by diffing consecutive samples and watching occupant/driver/passenger
/// references. The buffer and events can be written to a txt file via WriteIncidentFile.
/// Everything read here is local client state; nothing is sent over the network.
/// </summary>
internal static class BlackBoxRecorder
{
    private const float SampleInterval = 0.1f; // 10 Hz
    private const float RecentOccupantWindow = 5f;
    private static readonly List<Sample> _buffer = new List<Sample>();
    private static readonly List<BoxEvent> _events = new List<BoxEvent>();
    private static bool _running;

    // last sampled position, used to derive velocity when the rigidbody is kinematic
    private static Vector3 _lastPos;
    private static float _lastPosT;

    private static Sample _prev;
    private static bool _hasPrev;
    private static PlayerControllerB _lastDriver;
    private static PlayerControllerB _lastPassenger;

    // death-after-exit tracking: if someone leaves the cruiser and then turns up dead within
    // RecentOccupantWindow, that's logged as a death-after-exit incident, not a normal seated death.
    private static float _lastOccupantExitT;
    private static PlayerControllerB _recentOccupant;
    private static bool _prevDriverDead;
    private static bool _prevPassengerDead;

    // rate limit for teleport events
    private static float _lastTeleportEventT;

    // process-lifetime incident count
    internal static int IncidentsThisSession;

    internal static IReadOnlyList<Sample> Buffer => _buffer;
    internal static IReadOnlyList<BoxEvent> Events => _events;

    internal static string OutputDir
    {
        get
        {
            var dir = Path.Combine(Paths.ConfigPath, "SimpleBlackBox");
            Directory.CreateDirectory(dir);
            return dir;
        }
    }

    internal static void EnsureRunning()
    {
        if (_running) return;
        _running = true;
        CoroutineRunner.Instance.StartCoroutine(SampleLoop());
    }

    /// <summary>Adds a timestamped note to the event buffer.</summary>
    internal static void AddEvent(string text)
    {
        try
        {
            _events.Add(new BoxEvent { T = Time.realtimeSinceStartup, Text = text });
            TrimTo(BufferWindow());
            Plugin.Logger?.LogInfo("[BlackBox] " + text);
        }
        catch (Exception ex)
        {
            Plugin.Logger.LogError($"[{nameof(BlackBoxRecorder)}.{nameof(AddEvent)}] {ex}");
        }
    }

    /// <summary>
    /// The window never drops below 30 s, whatever BufferSeconds says, so a report always has at
    /// least half a minute of context.
    /// </summary>
    private static float BufferWindow() => Mathf.Max(30f, ModConfig.BufferSeconds.Value);

    private static void TrimTo(float window)
    {
        // Samples and events are trimmed against the same cutoff, which keeps the two report
        // sections covering the same span.
        var cutoff = Time.realtimeSinceStartup - window;
        _buffer.RemoveAll(s => s.T < cutoff);
        _events.RemoveAll(e => e.T < cutoff);
    }

    private static IEnumerator SampleLoop()
    {
        var wait = new WaitForSeconds(SampleInterval);
        while (true)
        {
            yield return wait;
            try
            {
                if (!ModConfig.Enabled.Value) continue;
                var vehicle = UnityEngine.Object.FindObjectOfType<VehicleController>();
                if (vehicle == null)
                {
                    // Clearing the previous sample and occupants means a cruiser that reappears
                    // gets fresh DRIVER IN/PASSENGER IN events and no speed, rollover or crash
                    // comparison against a sample from before it vanished.
                    _hasPrev = false;
                    _lastDriver = null;
                    _lastPassenger = null;
                    continue;
                }

                Take(vehicle);
            }
            catch (Exception ex)
            {
                Plugin.Logger.LogError($"[{nameof(BlackBoxRecorder)}.{nameof(SampleLoop)}] {ex}");
            }
        }
    }

    private static void Take(VehicleController v)
    {
        var now = Time.realtimeSinceStartup;
        var pos = v.transform.position;
        Vector3 vel;
        // Non-kinematic bodies report their own velocity; otherwise speed comes from the position
        // change since the previous sample, and the very first sample (no earlier time) reads as
        // zero.
        if (v.mainRigidbody != null && !v.mainRigidbody.isKinematic)
            vel = v.mainRigidbody.velocity;
        else if (_lastPosT > 0f && now > _lastPosT)
            vel = (pos - _lastPos) / (now - _lastPosT); // kinematic body: derive from position delta
        else
            vel = Vector3.zero;
        // Updated on every sample, including rigidbody ones, so a switch to kinematic differences
        // against the latest position rather than a stale one.
        _lastPos = pos;
        _lastPosT = now;

        var s = new Sample
        {
            T = now,
            Pos = pos,
            UpDot = Vector3.Dot(v.transform.up, Vector3.up),
            Speed = vel.magnitude,
            VelY = vel.y,
            Steering = v.steeringInput,
            Brake = v.brakePedalPressed,
            Gear = v.gear.ToString(),
            Rpm = v.EngineRPM,
            Hp = v.carHP,
            Stress = v.carStress,
            StressType = v.lastStressType,
            ExtremeStress = v.underExtremeStress || v.syncedExtremeStress,
            Ignition = v.ignitionStarted,
            Magnetted = v.magnetedToShip,
            Turbo = v.turboBoosts,
            Driver = v.currentDriver != null ? v.currentDriver.playerUsername : null,
            DriverHealth = v.currentDriver != null ? v.currentDriver.health : 0,
        };

        // Runs before the new sample is stored, so _prev still holds the previous tick while edges
        // are compared.
        DetectDerivedEvents(v, s);

        _buffer.Add(s);
        TrimTo(BufferWindow());
        _prev = s;
        _hasPrev = true;
    }

    private static void DetectDerivedEvents(VehicleController v, Sample s)
    {
        // occupant changes — log the transition, remember just-left occupants for the death-after-exit window
        if (v.currentDriver != _lastDriver)
        {
            if (v.currentDriver != null) AddEvent($"DRIVER IN: {v.currentDriver.playerUsername}");
            else if (_lastDriver != null)
            {
                AddEvent($"DRIVER OUT: {_lastDriver.playerUsername}");
                // Only one recent occupant is held; if driver and passenger both leave, the later
                // check wins and the earlier exit is no longer watched. A death already seen in the
                // seat was reported then, so that occupant is not watched again.
                if (!_prevDriverDead) { _recentOccupant = _lastDriver; _lastOccupantExitT = s.T; }
            }
            // Seeds the dead flag from whoever just sat down, so someone already dead when seated
            // does not raise a DEATH edge.
            _prevDriverDead = v.currentDriver != null && v.currentDriver.isPlayerDead;
            _lastDriver = v.currentDriver;
        }
        if (v.currentPassenger != _lastPassenger)
        {
            if (v.currentPassenger != null) AddEvent($"PASSENGER IN: {v.currentPassenger.playerUsername}");
            else if (_lastPassenger != null)
            {
                AddEvent($"PASSENGER OUT: {_lastPassenger.playerUsername}");
                if (!_prevPassengerDead) { _recentOccupant = _lastPassenger; _lastOccupantExitT = s.T; }
            }
            _prevPassengerDead = v.currentPassenger != null && v.currentPassenger.isPlayerDead;
            _lastPassenger = v.currentPassenger;
        }

        // death edges (occupant died outright, whether or not anyone "exited" first)
        CheckDeath(v.currentDriver, ref _prevDriverDead, "DRIVER");
        CheckDeath(v.currentPassenger, ref _prevPassengerDead, "PASSENGER");

        // death-after-exit: someone left the seat and turned up dead within the window — report
        // it as an incident.
        if (_recentOccupant != null
            && s.T - _lastOccupantExitT <= RecentOccupantWindow
            && _recentOccupant.isPlayerDead)
        {
            AddEvent($"DEATH (just exited): {_recentOccupant.playerUsername} cause={_recentOccupant.causeOfDeath}");
            BlackBoxAnalyzer.OnIncident(
                $"{_recentOccupant.playerUsername} died ({_recentOccupant.causeOfDeath}) within {RecentOccupantWindow:0}s of leaving the cruiser");
            _recentOccupant = null;
        }

        // Everything below compares against _prev, so the first sample after a cruiser appears
        // only runs occupant and death checks.
        if (!_hasPrev) return;

        // teleport — an implausibly high speed in either sample; checked before the physics checks
        // below so it isn't read as a crash.
        if (s.Speed > 80f || _prev.Speed > 80f)
        {
            // At most one teleport event per second, even though the early return runs on every
            // fast sample.
            if (s.T - _lastTeleportEventT > 1f)
            {
                _lastTeleportEventT = s.T;
                AddEvent($"TELEPORT detected ({Vector3.Distance(_prev.Pos, s.Pos):0.#}m in one sample — SimpleRecall /move or similar)");
            }
            return;
        }

        // normal physics
        var localDt = Mathf.Max(0.0001f, s.T - _prev.T);

        // HP dropped
        if (s.Hp < _prev.Hp)
        {
            AddEvent($"HP {_prev.Hp}→{s.Hp}");
        }

        // rollover detection
        if (s.UpDot < 0.2f && _prev.UpDot >= 0.2f)
        {
            AddEvent($"ROLLOVER (up={s.UpDot:0.##}) at {s.Speed:0.#} m/s");
        }
        else if (s.UpDot >= 0.2f && _prev.UpDot < 0.2f)
        {
            AddEvent("UPRIGHT again");
        }

        // hard stop / crash (sudden deceleration)
        var decel = (_prev.Speed - s.Speed) / localDt;
        if (_prev.Speed > 8f && decel > 60f)
        {
            AddEvent($"HARD STOP: {_prev.Speed:0.#}→{s.Speed:0.#} m/s in {localDt*1000:0}ms (decel {decel:0} m/s²)");
        }

        // fall / drop — vertical velocity flipping from descending to ground
        if (_prev.VelY < -12f && s.VelY > -3f)
        {
            AddEvent($"LANDED after fall (peak descent {_prev.VelY:0.#} m/s)");
        }

        // extreme stress edge
        if (s.ExtremeStress && !_prev.ExtremeStress)
        {
            AddEvent($"EXTREME STRESS began (stress={s.Stress:0.##}, type={s.StressType})");
        }
        else if (!s.ExtremeStress && _prev.ExtremeStress)
        {
            AddEvent("extreme stress eased");
        }
    }

    private static void CheckDeath(PlayerControllerB occupant, ref bool prevDead, string label)
    {
        // No occupant leaves prevDead unchanged; the occupant-change block re-seeds it when a new
        // player sits down.
        if (occupant == null) return;
        var dead = occupant.isPlayerDead;
        if (dead && !prevDead)
        {
            AddEvent($"DEATH ({label}): {occupant.playerUsername} cause={occupant.causeOfDeath}");
            BlackBoxAnalyzer.OnIncident(
                $"{occupant.playerUsername} died in the {label.ToLowerInvariant()} seat ({occupant.causeOfDeath})");
        }
        prevDead = dead;
    }

    /// <summary>Writes an incident txt into OutputDir and returns its path (null on failure).</summary>
    internal static string WriteIncidentFile(string analysis)
    {
        try
        {
            // File names go down to the second, so two reports written within the same second
            // overwrite each other.
            var path = Path.Combine(OutputDir, $"incident_{DateTime.Now:yyyy-MM-dd_HHmmss}.txt");
            var sb = new StringBuilder();
            sb.AppendLine("==== SimpleBlackBox incident report ====");
            sb.AppendLine($"written {DateTime.Now:yyyy-MM-dd HH:mm:ss}");
            sb.AppendLine();
            sb.AppendLine("---- ANALYSIS ----");
            sb.AppendLine(analysis);
            sb.AppendLine();
            sb.AppendLine("---- EVENTS ----");
            var now = Time.realtimeSinceStartup;
            // Ages are shown as seconds before the write, with t-0.0 being the newest entry.
            foreach (var e in _events)
                sb.AppendLine($"t-{now - e.T,6:0.0}s  {e.Text}");
            sb.AppendLine();
            sb.AppendLine($"---- TELEMETRY ({_buffer.Count} samples @ {SampleInterval:0.0}s) ----");
            foreach (var s in _buffer)
                sb.AppendLine($"t-{now - s.T,6:0.0}s  {s.Line()}");
            File.WriteAllText(path, sb.ToString());
            return path;
        }
        catch (Exception ex)
        {
            Plugin.Logger.LogError($"[{nameof(BlackBoxRecorder)}.{nameof(WriteIncidentFile)}] {ex}");
            return null;
        }
    }
}
