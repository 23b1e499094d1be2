using System;
using System.Collections;
using SimpleBlackBox.Core;
using UnityEngine;

namespace SimpleBlackBox.Features;

/// <summary>
/// Frame-hitch logger aimed at the "game stutters randomly, especially near the cruiser" bug:
/// every frame whose unscaledDeltaTime crosses an absolute threshold AND is well above the
/// running average gets logged as a timeline event with whatever context is cheapest to grab
/// (cruiser item count, magnet state, frame delta). Pure client-side frame timing;
/// no scene scans in the hitch path itself, only the cached cruiser ref + item count
/// refreshed on a slow timer.
/// </summary>
internal static class HitchDetector
{
    private const float AbsoluteThreshold = 0.08f; // seconds (~80 ms)
    private const float RelativeFactor = 3f;       // also must be this many times the trailing average
    private const float ContextRefreshInterval = 2f;

    private static float _avgDt = 1f / 60f;
    private static float _lastHitchLogT;
    private static float _nextContextRefresh;
    private static bool _running;
    private static VehicleController _vehicle;
    private static int _cruiserItems = -1;

    internal static void EnsureRunning()
    {
        if (_running) return;
        _running = true;
        CoroutineRunner.Instance.StartCoroutine(FrameLoop());
    }

    private static IEnumerator FrameLoop()
    {
        while (true)
        {
            yield return null; // every frame; cheap when nothing hitches
            try
            {
                Tick();
            }
            catch (Exception ex)
            {
                Plugin.Logger.LogError($"[{nameof(HitchDetector)}] {ex}");
            }
        }
    }

    private static void Tick()
    {
        var dt = Time.unscaledDeltaTime;
        var now = Time.realtimeSinceStartup;

        if (now >= _nextContextRefresh)
        {
            _nextContextRefresh = now + ContextRefreshInterval;
            // The scene scans run at most every 2 s, so the item count in a log line can be up to
            // 2 s old.
            RefreshContext();
        }

        // Both tests must pass: 80 ms absolute and three times the trailing average. At a 60 fps
        // average (16.7 ms), 80 ms is the binding limit; at a 40 ms average the limit becomes 120
        // ms.
        var isHitch = dt > AbsoluteThreshold && dt > _avgDt * RelativeFactor;
        // Hitch frames feed the trailing average too, so a lasting drop in frame rate becomes the
        // new normal instead of a hitch on every frame. The event shows the average it was judged by.
        var judgedAvgDt = _avgDt;
        _avgDt = Mathf.Lerp(_avgDt, dt, 0.05f);
        // The average keeps updating while the mod is disabled, so it is already settled when
        // logging is turned back on.
        if (!isHitch || !ModConfig.Enabled.Value) return;
        if (now - _lastHitchLogT < 0.5f) return; // rate-limit
        _lastHitchLogT = now;

        string ctx;
        if (_vehicle != null)
        {
            var magnet = StartOfRound.Instance != null ? StartOfRound.Instance.magnetPoint : null;
            var md = magnet != null ? Vector3.Distance(_vehicle.transform.position, magnet.position) : -1f;
            ctx = $"magnetDist {(md >= 0f ? $"{md:0.#}m" : "?")}, magneted={_vehicle.magnetedToShip}, cruiser items~{_cruiserItems}";
        }
        else
        {
            ctx = "no cruiser";
        }
        // connectedPlayersAmount is taken as excluding the local player, so one is added back.
        var players = StartOfRound.Instance != null ? StartOfRound.Instance.connectedPlayersAmount + 1 : 1;
        BlackBoxRecorder.AddEvent($"HITCH {dt * 1000f:0}ms (avg {judgedAvgDt * 1000f:0.0}ms) — {ctx}, players={players}");
    }

    private static void RefreshContext()
    {
        _vehicle = UnityEngine.Object.FindObjectOfType<VehicleController>();
        if (_vehicle == null)
        {
            // -1 means no cruiser was found, which is different from a cruiser carrying zero
            // items.
            _cruiserItems = -1;
            return;
        }
        var count = 0;
        var all = UnityEngine.Object.FindObjectsByType<GrabbableObject>(FindObjectsSortMode.None);
        foreach (var obj in all)
        {
            if (obj != null && obj.transform.IsChildOf(_vehicle.transform)) count++;
        }
        _cruiserItems = count;
    }
}
