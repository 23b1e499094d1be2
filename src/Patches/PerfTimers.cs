/*
 * Measures how long three cruiser methods take and adds a PERF event to the recorder's event log
 * for any call lasting five milliseconds or more. Each patched method gets a Harmony prefix that
 * restarts a static Stopwatch and a postfix that stops it and hands it to Report. The
 * item-collection timer also counts the items under the truck first and attaches that count to its
 * event.
 */
using System;
using System.Diagnostics;
using HarmonyLib;
using SimpleBlackBox.Features;

namespace SimpleBlackBox.Patches
{
    internal static class PerfTimers
    {
        /// <summary>
        /// This is compared against whole elapsed milliseconds, so a 4.9 ms call reads as 4 and is
        /// dropped, while a 5 ms call is logged.
        /// </summary>
        private const long ReportThresholdMs = 5;

        internal static void Report(string label, Stopwatch watch, string? extra = null)
        {
            // Example: label "CollectItemsInTruck", 12 ms, extra "~3 item(s) in truck" gives "PERF
            // CollectItemsInTruck took 12ms (~3 item(s) in truck)".
            if (watch.ElapsedMilliseconds >= ReportThresholdMs)
                BlackBoxRecorder.AddEvent($"PERF {label} took {watch.ElapsedMilliseconds}ms{(extra != null ? $" ({extra})" : "")}");
        }

        /// <summary>
        /// There is one watch per method, shared by every call, and each is read only between its
        /// own prefix and postfix.
        /// </summary>
        internal static readonly Stopwatch StartMagnetingWatch = new Stopwatch();
        internal static readonly Stopwatch CollectItemsWatch = new Stopwatch();
        internal static readonly Stopwatch MagnetRpcWatch = new Stopwatch();
    }

    /// <summary>Times StartMagneting and logs a PERF event when it takes
    /// at least the report threshold.</summary>
    [HarmonyPatch(typeof(VehicleController), nameof(VehicleController.StartMagneting))]
    internal static class StartMagnetingTimerPatch
    {
        [HarmonyPrefix]
        private static void Prefix() => PerfTimers.StartMagnetingWatch.Restart();

        [HarmonyPostfix]
        private static void Postfix()
        {
            try
            {
                PerfTimers.StartMagnetingWatch.Stop();
                PerfTimers.Report("StartMagneting", PerfTimers.StartMagnetingWatch);
            }
            catch (Exception ex)
            {
                Plugin.Logger!.LogError($"[StartMagnetingTimerPatch] {ex}");
            }
        }
    }

    [HarmonyPatch(typeof(VehicleController), nameof(VehicleController.CollectItemsInTruck))]
    internal static class CollectItemsTimerPatch
    {
        /// <summary>
        /// -1 marks a failed count and still reaches the event text as "~-1".
        /// </summary>
        private static int _itemsBefore;

        [HarmonyPrefix]
        private static void Prefix(VehicleController __instance)
        {
            try
            {
                // Count items currently parented under the truck.
                _itemsBefore = 0;
                // Counting happens before the watch restarts, so this scene-wide search is not
                // part of the reported time.
                var all = UnityEngine.Object.FindObjectsByType<GrabbableObject>(UnityEngine.FindObjectsSortMode.None);
                foreach (var item in all)
                {
                    // IsChildOf also matches deeper descendants, so items nested several levels
                    // under the truck are counted.
                    if (item != null && item.transform.IsChildOf(__instance.transform))
                        _itemsBefore++;
                }
            }
            catch { _itemsBefore = -1; }

            PerfTimers.CollectItemsWatch.Restart();
        }

        [HarmonyPostfix]
        private static void Postfix()
        {
            try
            {
                PerfTimers.CollectItemsWatch.Stop();
                PerfTimers.Report("CollectItemsInTruck", PerfTimers.CollectItemsWatch, $"~{_itemsBefore} item(s) in truck");
            }
            catch (Exception ex)
            {
                Plugin.Logger!.LogError($"[CollectItemsTimerPatch] {ex}");
            }
        }
    }

    [HarmonyPatch(typeof(VehicleController), nameof(VehicleController.MagnetCarServerRpc))]
    internal static class MagnetRpcTimerPatch
    {
        [HarmonyPrefix]
        private static void Prefix() => PerfTimers.MagnetRpcWatch.Restart();

        [HarmonyPostfix]
        private static void Postfix()
        {
            try
            {
                PerfTimers.MagnetRpcWatch.Stop();
                PerfTimers.Report("MagnetCarServerRpc", PerfTimers.MagnetRpcWatch);
            }
            catch (Exception ex)
            {
                Plugin.Logger!.LogError($"[MagnetRpcTimerPatch] {ex}");
            }
        }
    }
}
