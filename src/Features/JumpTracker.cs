/*
 * Records each airborne stretch of the vehicle found in the scene as one row of a CSV file, and
 * summarizes that file on request. EnsureRunning starts a coroutine that calls Tick every frame.
 * Tick samples position and velocity and marks liftoff when the downward ray finds no ground
 * within 2.5 m while someone drives faster than 4 m/s, saving the launch values in static fields.
 * When two wheels touch down or the ray comes within 1.2 m, FinishJump derives distance, height,
 * landing attitude and the nearest turbo press, AppendCsv writes the row, and events and chat
 * report it. ReportJumps reads the rows back to compute rates and turbo-timing averages.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using UnityEngine;
using SimpleBlackBox.Core;

namespace SimpleBlackBox.Features
{
    /// <summary>
    /// Baby's first data point: every cruiser JUMP (or ramp drop) that lands — launch point, speed,
    /// airtime, how high it actually went, how it landed (upright / rolled / destroyed), HP lost,
    /// gear, and whether the turbo was pressed right at liftoff. Appends to SimpleBlackBox/jumps.csv.
    /// Per-frame driven (no slow polls): detects liftoff from the vehicle going airborne while
    /// someone drives it, then waits for a wheel to touch down again.
    /// </summary>
    internal static class JumpTracker
    {
        private const float MinLaunchSpeed = 4f;       // ignore wheel-hop while creeping over a bump
        private const float MinAirtime = 0.25f;        // proper jump, not a 2-frame hop
        /// <summary>
        /// FindObjectOfType searches the whole scene, so the cached vehicle is re-searched only
        /// every 2 s of real time, or sooner when the cached reference has become null.
        /// </summary>
        private const float VehicleRefreshInterval = 2f;

        /// <summary>
        /// Guards against starting a second FrameLoop; nothing here sets it back to false, so the
        /// loop lives as long as the coroutine runner does.
        /// </summary>
        private static bool _running;
        private static VehicleController _vehicle;
        private static float _nextVehicleRefresh;

        /// <summary>
        /// Counts only jumps that get past the airtime filter in FinishJump, and only in memory, so
        /// it numbers the chat messages of this session and is not restored from the CSV.
        /// </summary>
        private static int _sessionJumps;
        /// <summary>
        /// The single state bit of a two-state machine: the launch fields below are meaningful only
        /// while it is true, or inside the FinishJump call that clears it.
        /// </summary>
        private static bool _airborne;
        private static float _launchT;
        private static Vector3 _launchPos;
        private static float _launchSpeed;   // m/s at takeoff
        private static float _launchVelY;     // m/s upward at takeoff (drop vs jump)
        private static string _launchGear;
        private static int _launchHp;
        private static string _driver;
        private static float _maxY;          // highest body y while airborne
        /// <summary>
        /// Real-time stamps of turbo presses, pruned to the last 30 s whenever a new press arrives.
        /// </summary>
        private static readonly List<float> _turboTimes = new List<float>();
        /// <summary>
        /// Previous frame's sample, used to derive velocity by differencing when there is no usable
        /// rigidbody; a _lastPosT of 0 means no sample has been taken yet.
        /// </summary>
        private static Vector3 _lastPos;
        private static float _lastPosT;

        internal static string CsvPath => Path.Combine(BlackBoxRecorder.OutputDir, "jumps.csv");

        /// <summary>Idempotent — starts the per-frame loop once.</summary>
        internal static void EnsureRunning()
        {
            if (_running) return;
            _running = true;
            CoroutineRunner.Instance.StartCoroutine(FrameLoop());
        }

        /// <summary>Game hook: player pressed the turbo button. Remembers recent times for launch attribution.</summary>
        internal static void OnTurbo()
        {
            _turboTimes.Add(Time.realtimeSinceStartup);
            // Pruning happens only on a press, so old entries can linger until the next one;
            // FinishJump filters by its own window anyway. Example: presses at 100 s and 135 s
            // leave only the 135 s entry.
            _turboTimes.RemoveAll(t => Time.realtimeSinceStartup - t > 30f);
            BlackBoxRecorder.AddEvent("TURBO pressed");
        }

        private static IEnumerator FrameLoop()
        {
            while (true)
            {
                yield return null;
                // The catch keeps the loop alive, since an exception escaping Tick would end the
                // coroutine and stop all tracking; the yield before it defers the first Tick to
                // the next frame.
                try { Tick(); }
                catch (Exception ex) { Plugin.Logger.LogError($"[JumpTracker] {ex}"); }
            }
        }

        private static void Tick()
        {
            // When disabled, nothing is sampled and _airborne keeps its value, so a jump in
            // progress resumes when the setting is re-enabled.
            if (!ModConfig.Enabled.Value) return;
            var now = Time.realtimeSinceStartup;
            if (_vehicle == null || now >= _nextVehicleRefresh)
            {
                _vehicle = UnityEngine.Object.FindObjectOfType<VehicleController>();
                _nextVehicleRefresh = now + VehicleRefreshInterval;
            }
            var v = _vehicle;
            if (v == null || v.carDestroyed)
            {
                // A vehicle destroyed mid-air is logged with destroyed set, which skips the
                // airtime filter; landVel stays zero. Clearing _airborne stops the same wreck from
                // being logged again on later frames.
                if (_airborne && v != null && v.carDestroyed) FinishJump(v, now, destroyed: true);
                _airborne = false;
                return;
            }

            var pos = v.transform.position;
            Vector3 vel;
            // Prefers physics velocity; otherwise differences positions, e.g. 0.5 m moved over
            // 0.02 s gives 25 m/s.
            if (v.mainRigidbody != null && !v.mainRigidbody.isKinematic)
                vel = v.mainRigidbody.velocity;
            else if (_lastPosT > 0f && now > _lastPosT)
                vel = (pos - _lastPos) / (now - _lastPosT);
            else
                vel = Vector3.zero;
            // The baseline is updated before the teleport check, so the frame after a teleport
            // differences from the new position rather than the old one.
            _lastPos = pos;
            _lastPosT = now;
            // Any jump in progress is dropped without a record.
            if (vel.magnitude > 80f) { _airborne = false; return; } // teleport / respawn, not physics

            var wheelsDown = CountGroundedWheels(v);
            var groundDist = GroundRayDistance(v);

            if (!_airborne)
            {
                // Liftoff is judged by ray distance, not wheels. Requiring a driver also
                // guarantees that currentDriver can be read for the username below.
                if (groundDist > 2.5f && !v.magnetedToShip && v.currentDriver != null && vel.magnitude > MinLaunchSpeed)
                {
                    _airborne = true;
                    _launchT = now;
                    _launchPos = pos;
                    _launchSpeed = vel.magnitude;
                    _launchVelY = vel.y;
                    _launchGear = v.gear.ToString();
                    _launchHp = v.carHP;
                    _driver = v.currentDriver.playerUsername;
                    // Seeding _maxY with the launch height keeps heightGain at zero or above,
                    // since it only ever rises from here.
                    _maxY = pos.y;
                }
                // Returning here means the liftoff frame is never also tested as a landing.
                return;
            }

            // Height is tracked before the landing test, so the landing frame still counts toward
            // the peak.
            if (pos.y > _maxY) _maxY = pos.y;
            if (v.magnetedToShip) { _airborne = false; return; }
            // Landing needs 1.2 m or less, while liftoff needs more than 2.5 m, so a reading near
            // one threshold cannot start and end a jump on alternate frames.
            if (wheelsDown >= 2 || groundDist <= 1.2f)
                FinishJump(v, now, destroyed: false, landVel: vel);
        }

        /// <summary>Distance to the nearest ground/ramp surface below, ignoring the cruiser's own colliders.</summary>
        private static float GroundRayDistance(VehicleController v) => GroundRayDistance(v, out _);

        /// <summary>
        /// Returns float.MaxValue when nothing but the vehicle itself lies within 30 m below, which
        /// Tick treats as well above the 2.5 m liftoff height.
        /// </summary>
        private static float GroundRayDistance(VehicleController v, out string hitName)
        {
            hitName = "(nothing)";
            // Without a StartOfRound instance the mask falls back to all layers.
            var mask = StartOfRound.Instance != null ? StartOfRound.Instance.collidersAndRoomMaskAndDefault : ~0;
            var hits = Physics.RaycastAll(v.transform.position, Vector3.down, 30f, mask, QueryTriggerInteraction.Ignore);
            var best = float.MaxValue;
            foreach (var h in hits)
            {
                if (h.collider == null) continue;
                if (h.collider.GetComponentInParent<VehicleController>() == v) continue; // self-hit (ray starts inside the body)
                // RaycastAll does not return hits in distance order, so the nearest one is found
                // by hand.
                if (h.distance < best) { best = h.distance; hitName = h.collider.name; }
            }
            return best;
        }

        /// <summary>/bb wheels — live wheel-contact / ground-distance snapshot.</summary>
        internal static void ReportWheels()
        {
            // Looks up the vehicle directly instead of using the cached one, so it does not depend
            // on the frame loop having run.
            var v = UnityEngine.Object.FindObjectOfType<VehicleController>();
            if (v == null) { ChatUtil.Send("No cruiser found."); return; }
            var wheels = $"FL={(v.FrontLeftWheel != null && v.FrontLeftWheel.isGrounded ? 1 : 0)} " +
                         $"FR={(v.FrontRightWheel != null && v.FrontRightWheel.isGrounded ? 1 : 0)} " +
                         $"BL={(v.BackLeftWheel != null && v.BackLeftWheel.isGrounded ? 1 : 0)} " +
                         $"BR={(v.BackRightWheel != null && v.BackRightWheel.isGrounded ? 1 : 0)}";
            // otherWheels are reported only here; CountGroundedWheels ignores them.
            var others = v.otherWheels != null ? v.otherWheels.Length : 0;
            var othersDown = 0;
            if (v.otherWheels != null)
                foreach (var w in v.otherWheels) if (w != null && w.isGrounded) othersDown++;
            var dist = GroundRayDistance(v, out var hit);
            var msg = $"Wheels: {wheels} · other {othersDown}/{others} grounded · " +
                      $"ray-to-ground {(dist == float.MaxValue ? ">30m" : $"{dist:0.00}m")} (hit: {hit}) · airborne={_airborne}";
            ChatUtil.Send(msg);
            Plugin.Logger?.LogInfo($"[BlackBox] /bb wheels → {msg}");
        }

        /// <summary>
        /// landVel defaults to zero, which is what destroyed landings record.
        /// </summary>
        private static void FinishJump(VehicleController v, float now, bool destroyed, Vector3 landVel = default)
        {
            _airborne = false;
            var airtime = now - _launchT;
            // _airborne is cleared first, so even a rejected bounce resets the state machine.
            // Example: touching down 0.2 s after liftoff records nothing and leaves _sessionJumps
            // unchanged.
            if (airtime < MinAirtime && !destroyed) return; // bounce, not a jump

            var pos = v.transform.position;
            // Flattening y gives ground distance: launch (0,5,0) and landing (3,1,4) give 5 m.
            var horiz = pos - _launchPos;
            horiz.y = 0f;
            var distance = horiz.magnitude;
            var heightGain = _maxY - _launchPos.y;
            // The dot of the body's up with world up is 1 when flat, 0 on its side and -1 on the
            // roof; 0.5 or more means a tilt of at most 60 degrees.
            var upright = Vector3.Dot(v.transform.up, Vector3.up);
            var wasUpright = upright >= 0.5f;
            // Clamping keeps HP gained in the air from showing as negative loss. In the type test
            // below, a launch vertical speed of -0.5 m/s still counts as JUMP, while -3 m/s is a
            // DROP.
            var hpLost = Mathf.Max(0, _launchHp - v.carHP);
            // launch-time velocity sign separates a real jump from rolling down a ramp
            var type = _launchVelY >= -1f ? "JUMP" : "DROP";

            float? turboOffset = null;
            // The window runs from 1 s before liftoff to landing, and the press nearest liftoff
            // wins. Example: presses at liftoff -0.4 s and +0.9 s give an offset of -0.4.
            var recent = _turboTimes.Where(t => t >= _launchT - 1.0f && t <= now).ToList();
            if (recent.Count > 0) turboOffset = recent.OrderBy(t => Mathf.Abs(t - _launchT)).First() - _launchT;

            _sessionJumps++;
            // Falls back to "?" when no level is loaded.
            var moon = StartOfRound.Instance?.currentLevel != null ? StartOfRound.Instance.currentLevel.PlanetName : "?";
            AppendCsv(moon, distance, airtime, heightGain, turboOffset, landVel, upright, wasUpright, hpLost, destroyed, type);

            // Negative values already carry their minus sign, so only the plus is added by hand.
            var onSpot = turboOffset.HasValue ? $" · turbo {(turboOffset.Value >= 0 ? "+" : "")}{turboOffset.Value:0.00}s" : " · no turbo";
            var result = destroyed ? "DESTROYED on landing" : (wasUpright ? "landed upright" : $"landed ROLLED (up={upright:0.##})");
            var hpInfo = hpLost > 0 ? $" · -{hpLost} HP" : "";
            BlackBoxRecorder.AddEvent($"{type}: {distance:0.#}m, air {airtime:0.00}s{onSpot}, {result}{hpInfo}");
            // Drops reach only the event log; chat feedback is for jumps alone.
            if (ModConfig.JumpFeedback.Value && type == "JUMP")
                ChatUtil.Send($"JUMP #{_sessionJumps}: {distance:0.#}m · air {airtime:0.00}s · launch {_launchSpeed:0.#} m/s{onSpot} · {result}{hpInfo}");
        }

        /// <summary>
        /// Counts only the four named wheels, so the result ranges from 0 to 4.
        /// </summary>
        private static int CountGroundedWheels(VehicleController v)
        {
            var n = 0;
            if (v.FrontLeftWheel != null && v.FrontLeftWheel.isGrounded) n++;
            if (v.FrontRightWheel != null && v.FrontRightWheel.isGrounded) n++;
            if (v.BackLeftWheel != null && v.BackLeftWheel.isGrounded) n++;
            if (v.BackRightWheel != null && v.BackRightWheel.isGrounded) n++;
            return n;
        }

        private static void AppendCsv(string moon, float distance, float airtime, float heightGain,
            float? turboOffset, Vector3 landVel, float upDot, bool upright, int hpLost, bool destroyed, string type)
        {
            try
            {
                // Existence is checked before AppendText creates the file, so the header is
                // written only once, when the file is new.
                bool isNew = !File.Exists(CsvPath);
                using (var sw = File.AppendText(CsvPath))
                {
                    // The header has 20 columns in the order ReportJumps indexes them.
                    if (isNew)
                        sw.WriteLine("datetime,moon,type,driver,launchX,launchY,launchZ,launchSpeed,launchVelY,gear,turboOffsetS,airtimeS,distanceM,heightGainM,landSpeed,landVelY,landUpDot,upright,hpLost,destroyed");
                    // InvariantCulture keeps the decimal point a '.', because a comma decimal
                    // would split fields in the CSV; for the same reason a comma in the driver's
                    // name becomes a space. An empty turbo column means no press was found in the
                    // window.
                    sw.WriteLine(string.Format(CultureInfo.InvariantCulture,
                        "{0:yyyy-MM-dd HH:mm:ss},{1},{2},{3},{4:0.#},{5:0.#},{6:0.#},{7:0.##},{8:0.##},{9},{10},{11:0.###},{12:0.##},{13:0.##},{14:0.##},{15:0.##},{16:0.###},{17},{18},{19}",
                        DateTime.Now, moon, type, _driver?.Replace(',', ' '),
                        _launchPos.x, _launchPos.y, _launchPos.z, _launchSpeed, _launchVelY, _launchGear,
                        turboOffset.HasValue ? turboOffset.Value.ToString("0.###", CultureInfo.InvariantCulture) : "", airtime, distance, heightGain,
                        landVel.magnitude, landVel.y, upDot, upright ? 1 : 0, hpLost, destroyed ? 1 : 0));
                }
            }
            catch (Exception ex) { Plugin.Logger.LogError($"[JumpTracker.AppendCsv] {ex}"); }
        }

        /// <summary>/bb jumps — summarize everything recorded so far, including the turbo-timing verdict.</summary>
        internal static void ReportJumps()
        {
            try
            {
                if (!File.Exists(CsvPath)) { ChatUtil.Send("No jumps recorded yet — get some air first."); return; }

                var rows = new List<(string type, float turboOffset, bool hasTurbo, float airtime, float distance, bool upright, int hpLost, bool destroyed)>();
                // Skip(1) drops the header row.
                foreach (var line in File.ReadAllLines(CsvPath).Skip(1))
                {
                    var c = line.Split(',');
                    if (c.Length < 20) continue; // old schema
                    // An empty turbo column sets hasTurbo false and stores 0 as a placeholder
                    // offset that is never averaged.
                    var hasTurbo = c[10].Length > 0;
                    rows.Add((c[2],
                        hasTurbo ? float.Parse(c[10], CultureInfo.InvariantCulture) : 0f, hasTurbo,
                        float.Parse(c[11], CultureInfo.InvariantCulture), float.Parse(c[12], CultureInfo.InvariantCulture),
                        c[17] == "1", int.Parse(c[18]), c[19] == "1"));
                }
                // Drops are read but left out of every statistic below.
                var all = rows.Where(r => r.type == "JUMP").ToList();
                if (all.Count == 0) { ChatUtil.Send("Only drops recorded so far — no proper jumps yet."); return; }
                var best = all.OrderByDescending(r => r.distance).First();
                // Integer truncation: 2 upright jumps out of 3 shows as 66%.
                var upRate = (int)(100f * all.Count(r => r.upright) / all.Count);
                var undamaged = (int)(100f * all.Count(r => r.hpLost == 0 && !r.destroyed) / all.Count);
                ChatUtil.Send($"Jumps on record: {all.Count} ({_sessionJumps} this session) · best {best.distance:0.#}m / {best.airtime:0.00}s air · {upRate}% upright · {undamaged}% damage-free.");

                // Destroyed landings count in the totals above but are kept out of the turbo
                // comparisons.
                var onSpot = all.Where(r => r.hasTurbo && !r.destroyed).ToList();
                var none = all.Where(r => !r.hasTurbo && !r.destroyed).ToList();
                if (onSpot.Count >= 5)
                {
                    // Takes the top third by distance, but at least two: 9 turbo jumps give 3, and
                    // 5 give max(2, 1) = 2.
                    var top = onSpot.OrderByDescending(r => r.distance).Take(Mathf.Max(2, onSpot.Count / 3)).ToList();
                    var avgOff = top.Average(r => r.turboOffset);
                    var spanLo = top.Min(r => r.turboOffset);
                    var spanHi = top.Max(r => r.turboOffset);
                    ChatUtil.Send($"⭐ Your best turbo timing: {(avgOff >= 0 ? "+" : "")}{avgOff:0.00}s vs liftoff " +
                        $"(top {top.Count} jumps span {(spanLo >= 0 ? "+" : "")}{spanLo:0.00}s to {(spanHi >= 0 ? "+" : "")}{spanHi:0.00}s). " +
                        $"Negative = pressed before leaving the ground.");
                    var before = onSpot.Where(r => r.turboOffset < 0).ToList();
                    var after = onSpot.Where(r => r.turboOffset >= 0).ToList();
                    // before/after: do taps pressed before liftoff travel further than ones during the airtime?
                    if (before.Count > 0 && after.Count > 0)
                        ChatUtil.Send($"Turbo BEFORE liftoff: avg {before.Average(r => r.distance):0.#}m (n={before.Count}) · " +
                            $"AFTER liftoff: avg {after.Average(r => r.distance):0.#}m (n={after.Count}).");
                    if (none.Count > 0)
                        ChatUtil.Send($"No-turbo jumps average {none.Average(r => r.distance):0.#}m (n={none.Count}) — turbo gains you {onSpot.Average(r => r.distance) - none.Average(r => r.distance):0.#}m on average.");
                }
                else
                {
                    // Fewer than 5 surviving turbo jumps, including none, lands here.
                    ChatUtil.Send($"Turbo-timing model needs more data: {onSpot.Count} turbo jump(s) recorded, want 5+. Keep jumping with turbo.");
                }
            }
            catch (Exception ex)
            {
                Plugin.Logger.LogError($"[JumpTracker.ReportJumps] {ex}");
                // A malformed number in any row throws from Parse and ends the whole report here.
                ChatUtil.Send("Jump report failed — see BepInEx log.");
            }
        }
    }
}
