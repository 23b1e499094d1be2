/*
 * Turns the recorder's recent telemetry and event log into an incident report. OnIncident filters
 * engine triggers by config and an 8-second cooldown, then Report runs Analyze and sends the
 * result to a file and, trimmed, to chat. Analyze reads BlackBoxRecorder.Buffer samples and Events
 * from the last 15 seconds of real time. It picks one cause from the destruction and stress data,
 * adds an explanation chosen by a keyword in the trigger, then lists contributing factors and the
 * last five events.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SimpleBlackBox.Core;
using SimpleBlackBox.Patches;
using UnityEngine;

namespace SimpleBlackBox.Features
{
    // The black box, decoded: looks at the last 15 seconds of recorded data
    // and writes the cause plus the story leading up to it.
    internal static class BlackBoxAnalyzer
    {
        /// <summary>
        /// Real-time stamp of the last accepted incident, compared against
        /// Time.realtimeSinceStartup for the cooldown.
        /// </summary>
        private static float _lastIncidentT;

        // Entry for the engine hooks. An 8-second cooldown keeps overlapping triggers to one report.
        internal static void OnIncident(string trigger)
        {
            try
            {
                if (!ModConfig.Enabled.Value || !ModConfig.AutoReport.Value) return;
                if (UnityEngine.Time.realtimeSinceStartup - _lastIncidentT < 8f) return;
                // The stamp and the session counter are updated before Report runs, so a report
                // that throws still counts and still starts the cooldown.
                _lastIncidentT = UnityEngine.Time.realtimeSinceStartup;
                BlackBoxRecorder.IncidentsThisSession++;
                Report(trigger);
            }
            catch (Exception ex)
            {
                Plugin.Logger.LogError($"[BlackBoxAnalyzer.OnIncident] {ex}");
            }
        }

        /// <summary>
        /// Report can be called directly with no trigger, which skips the Enabled, AutoReport and
        /// cooldown checks and labels the report as manual.
        /// </summary>
        internal static void Report(string trigger = null)
        {
            List<string> lines = Analyze(trigger);
            // The file gets every line, joined with CRLF; the returned path is null-checked below
            // before it is announced.
            string path = BlackBoxRecorder.WriteIncidentFile(string.Join("\r\n", lines));
            // Chat gets only the first six lines, so when many lines were added, the factors and
            // trail appear only in the file.
            foreach (string line in lines.Take(6)) ChatUtil.Send(line, false);
            if (path != null) ChatUtil.Send("Full data: " + System.IO.Path.GetFileName(path) + " (SimpleBlackBox folder in config).", false);
        }

        private static List<string> Analyze(string trigger)
        {
            List<string> lines = new List<string>();
            IReadOnlyList<Sample> buffer = BlackBoxRecorder.Buffer;
            IReadOnlyList<BoxEvent> history = BlackBoxRecorder.Events;
            float now = UnityEngine.Time.realtimeSinceStartup;

            lines.Add("⬛ Incident: " + (trigger ?? "manual report"));
            if (buffer.Count == 0)
            {
                lines.Add("No telemetry recorded (was the cruiser present and the recorder on?).");
                return lines;
            }

            // Samples and events count as recent when they are within 15 s of now. If no sample is
            // that recent, the whole buffer is used instead, so a stale recording still yields a
            // report.
            List<Sample> window = buffer.Where(s => now - s.T <= 15f).ToList();
            if (window.Count == 0) window = buffer.ToList();
            List<BoxEvent> events = history.Where(e => now - e.T <= 15f).ToList();
            Sample last = window[window.Count - 1];
            float topSpeed = window.Max(s => s.Speed);
            float minVelY = window.Min(s => s.VelY);
            // Each sample with UpDot under 0.2 adds 0.1 s, so 7 such samples give 0.7 s, which
            // passes the 0.3 s rollover threshold used below.
            float rolled = window.Count(s => s.UpDot < 0.2f) * 0.1f;
            bool stressed = window.Any(s => s.ExtremeStress);
            int startHp = window[0].Hp;
            int endHp = last.Hp;
            // Destruction is detected only from an event whose text begins with DESTROYED, as
            // added by the destroy patch.
            bool destroyed = events.Any(e => e.Text.StartsWith("DESTROYED"));

            // ----- the cause -----
            if (destroyed && stressed)
            {
                // Because stressed is true, a matching sample exists, so this is the earliest
                // extreme-stress time in the window; a first flag at now minus 4.2 s gives 4.2s.
                float stressT = window.FirstOrDefault(s => s.ExtremeStress).T;
                float spanSeconds = now - stressT;
                List<string> sources = window.Select(s => s.StressType).Where(t => !string.IsNullOrEmpty(t)).Distinct().ToList();
                lines.Add($"Cause: EXPLODED FROM STRESS — under extreme stress for {spanSeconds:0.#}s before detonating.");
                if (sources.Count > 0) lines.Add("Stress source(s) the game recorded: " + string.Join(", ", sources) + ".");
            }
            else if (destroyed && endHp <= 0 && startHp > 0)
            {
                // Stress takes priority, and this branch also needs HP to fall from above zero at
                // the first sample to zero or below at the last. PERMANENT DAMAGE events do not
                // begin with DAMAGE, so they are not counted as hits.
                List<BoxEvent> hits = events.Where(e =>
                    e.Text.StartsWith("DAMAGE") || e.Text.StartsWith("HP ") || e.Text.StartsWith("COLLISION")).ToList();
                lines.Add($"Cause: BATTERED TO DEATH — HP {startHp}→0 over the last {now - window[0].T:0.#}s across {hits.Count} recorded hit(s).");
            }
            else if (destroyed)
            {
                lines.Add("Cause: destroyed — see the event timeline (no stress flag or HP staircase captured in the window).");
            }

            // Triggers are matched by substring, and only the first of these keywords found is
            // explained; the destroy patch's trigger text matches none of them.
            if (trigger != null && trigger.Contains("Inertia"))
            {
                lines.Add($"Inertia = sudden stop: the truck went {topSpeed:0.#} m/s and stopped almost instantly — the driver didn't.");
                BoxEvent impact = events.LastOrDefault(e => e.Text.StartsWith("HARD STOP"));
                // The line is added only when a matching HARD STOP event supplied text.
                if (impact.Text != null) lines.Add("Impact record: " + impact.Text);
            }
            else if (trigger != null && trigger.Contains("Gravity"))
            {
                lines.Add($"Gravity = the fall did it: peak descent {minVelY:0.#} m/s in the window.");
                BoxEvent landing = events.LastOrDefault(e => e.Text.StartsWith("LANDED"));
                if (landing.Text != null) lines.Add("Landing record: " + landing.Text);
            }
            else if (trigger != null && trigger.Contains("Crushing"))
            {
                lines.Add(rolled > 0.3f
                    ? $"Crushing with {rolled:0.#}s of rollover in the window — the truck likely rolled onto them."
                    : "Crushing without recorded rollover — pinned against terrain/object, or the magnet.");
            }
            else if (trigger != null && trigger.Contains("Blast"))
            {
                lines.Add(destroyed ? "Blast: killed by the truck's own explosion." : "Blast: an external explosion (mine/lightning?) — the truck itself survived.");
            }
            else if (trigger != null && trigger.Contains("Drowning"))
            {
                lines.Add("Drowning — the truck went into water.");
            }

            // ----- supporting detail -----
            List<string> factors = new List<string>();
            if (topSpeed > 20f) factors.Add($"top speed {topSpeed:0.#} m/s");
            // True when boosts were spent during the window or any sample held a boost.
            if (window.Any(s => s.Turbo < window[0].Turbo) || window.Any(s => s.Turbo > 0))
                factors.Add($"turbo aboard ({window[0].Turbo} at window start)");
            if (minVelY < -12f) factors.Add($"airborne (descent {minVelY:0.#} m/s)");
            if (rolled > 0.3f) factors.Add($"rolled over for {rolled:0.#}s");
            if (last.Brake) factors.Add("brake was pressed at the end");
            if (last.Magnetted) factors.Add("magnetted to the ship");
            if (factors.Count > 0) lines.Add("Factors: " + string.Join(" · ", factors) + ".");

            // A short event trail: the recent history is often the real story.
            if (events.Count > 0)
            {
                // Keeps the newest five events; with 8 events the first 3 are skipped. Each one is
                // shown as seconds before now.
                IEnumerable<string> trail = events.Skip(Math.Max(0, events.Count - 5))
                    .Select(e => $"t-{now - e.T:0.0}s {e.Text}");
                lines.Add("Trail: " + string.Join(" | ", trail));
            }
            return lines;
        }
    }
}
