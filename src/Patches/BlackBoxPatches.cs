/*
 * Hooks VehicleController and StartOfRound with Harmony postfixes that log cruiser events to
 * BlackBoxRecorder and start the recording services. Postfixes on server RPCs return unless
 * NetworkManager reports this instance as the server, so the host records each call once. Damage,
 * stress and destruction postfixes are skipped while TestShield.CruiserInvuln is set, unless
 * TournamentGate.Active. The event text prefixes, such as COLLISION, DAMAGE and DESTROYED, are
 * what BlackBoxAnalyzer searches for, and the destroy postfix starts the automatic incident
 * report.
 */
using System;
using System.Collections;
using HarmonyLib;
using SimpleBlackBox.Core;
using SimpleBlackBox.Features;
using Unity.Netcode;
using UnityEngine;

namespace SimpleBlackBox.Patches
{
    [HarmonyPatch(typeof(VehicleController), nameof(VehicleController.CarCollisionServerRpc))]
    internal static class CarCollisionPatch
    {
        [HarmonyPostfix]
        private static void Postfix(Vector3 vel, float magn)
        {
            try
            {
                // When there is no NetworkManager, or this instance is a client, nothing is
                // logged.
                NetworkManager network = NetworkManager.Singleton;
                if (network == null || !network.IsServer) return;
                // The COLLISION prefix is counted as a hit in the analyzer's battered-to-death
                // cause.
                BlackBoxRecorder.AddEvent(string.Format("COLLISION magn={0:0.#} vel=({1:0.#},{2:0.#},{3:0.#}) |v|={4:0.#}", magn, vel.x, vel.y, vel.z, vel.magnitude));
            }
            catch (Exception ex)
            {
                // Each postfix catches and logs its own exceptions, so they do not propagate into
                // the patched game method.
                Plugin.Logger.LogError($"[CarCollisionPatch] {ex}");
            }
        }
    }

    [HarmonyPatch(typeof(VehicleController), nameof(VehicleController.CarBumpServerRpc))]
    internal static class CarBumpPatch
    {
        [HarmonyPostfix]
        private static void Postfix(Vector3 vel)
        {
            try
            {
                NetworkManager network = NetworkManager.Singleton;
                if (network == null || !network.IsServer) return;
                BlackBoxRecorder.AddEvent(string.Format("BUMP vel=({0:0.#},{1:0.#},{2:0.#})", vel.x, vel.y, vel.z));
            }
            catch (Exception ex)
            {
                Plugin.Logger.LogError($"[CarBumpPatch] {ex}");
            }
        }
    }

    [HarmonyPatch(typeof(VehicleController), nameof(VehicleController.DealDamageServerRpc))]
    internal static class DealDamagePatch
    {
        [HarmonyPostfix]
        private static void Postfix(int amount, int sentByClient)
        {
            try
            {
                // While the test shield makes the cruiser invulnerable, damage, stress and
                // destruction are not recorded, so test runs leave no false incidents. In
                // tournament mode the shield is off and they are recorded.
                if (TestShield.CruiserInvuln && !TournamentGate.Active) return;
                NetworkManager network = NetworkManager.Singleton;
                if (network == null || !network.IsServer) return;
                // The DAMAGE prefix is counted by the analyzer as a hit; the amount and the client
                // id are logged as passed to the RPC.
                BlackBoxRecorder.AddEvent($"DAMAGE -{amount} HP (reported by client {sentByClient})");
            }
            catch (Exception ex)
            {
                Plugin.Logger.LogError($"[DealDamagePatch] {ex}");
            }
        }
    }

    [HarmonyPatch(typeof(VehicleController), nameof(VehicleController.DealPermanentDamage))]
    internal static class DealPermanentDamagePatch
    {
        [HarmonyPostfix]
        private static void Postfix(int damageAmount, Vector3 damagePosition)
        {
            try
            {
                // There is no server check here, so this records wherever DealPermanentDamage
                // runs.
                if (TestShield.CruiserInvuln && !TournamentGate.Active) return;
                BlackBoxRecorder.AddEvent(string.Format("PERMANENT DAMAGE -{0} at ({1:0.#},{2:0.#},{3:0.#})", damageAmount, damagePosition.x, damagePosition.y, damagePosition.z));
            }
            catch (Exception ex)
            {
                Plugin.Logger.LogError($"[DealPermanentDamagePatch] {ex}");
            }
        }
    }

    [HarmonyPatch(typeof(VehicleController), nameof(VehicleController.SetInternalStress))]
    internal static class SetInternalStressPatch
    {
        [HarmonyPostfix]
        private static void Postfix(VehicleController __instance, float carStressIncrease)
        {
            try
            {
                if (TestShield.CruiserInvuln && !TournamentGate.Active) return;
                // Increases of 0.01 or less are ignored. The type and the total are read from the
                // instance after the original method has run.
                if (carStressIncrease > 0.01f)
                    BlackBoxRecorder.AddEvent(string.Format("STRESS +{0:0.##} (type={1}, total={2:0.##})", carStressIncrease, __instance.lastStressType, __instance.carStress));
            }
            catch (Exception ex)
            {
                Plugin.Logger.LogError($"[SetInternalStressPatch] {ex}");
            }
        }
    }

    [HarmonyPatch(typeof(VehicleController), nameof(VehicleController.DamagePlayerInVehicle))]
    internal static class DamagePlayerInVehiclePatch
    {
        [HarmonyPostfix]
        private static void Postfix(Vector3 vel, float magnitude)
        {
            try
            {
                // Logged with neither the shield check nor the server check.
                BlackBoxRecorder.AddEvent(string.Format("OCCUPANT HURT by impact magn={0:0.#} |v|={1:0.#}", magnitude, vel.magnitude));
            }
            catch (Exception ex)
            {
                Plugin.Logger.LogError($"[DamagePlayerInVehiclePatch] {ex}");
            }
        }
    }

    [HarmonyPatch(typeof(VehicleController), nameof(VehicleController.DestroyCar))]
    internal static class DestroyCarPatch
    {
        [HarmonyPostfix]
        private static void Postfix()
        {
            try
            {
                if (TestShield.CruiserInvuln && !TournamentGate.Active) return;
                // The event is added before OnIncident so the analyzer finds the DESTROYED entry
                // in its window and treats the cruiser as destroyed.
                BlackBoxRecorder.AddEvent("DESTROYED — the cruiser is gone");
                BlackBoxAnalyzer.OnIncident("the cruiser was destroyed");
            }
            catch (Exception ex)
            {
                Plugin.Logger.LogError($"[DestroyCarPatch] {ex}");
            }
        }
    }

    [HarmonyPatch(typeof(VehicleController), nameof(VehicleController.ShiftToGearServerRpc))]
    internal static class GearShiftPatch
    {
        [HarmonyPostfix]
        private static void Postfix(int setGear, int playerId)
        {
            try
            {
                NetworkManager network = NetworkManager.Singleton;
                if (network == null || !network.IsServer) return;
                // Casting to CarGearShift prints the gear's enum name, or the bare number when the
                // value has no named member.
                BlackBoxRecorder.AddEvent($"GEAR → {(CarGearShift)setGear}");
            }
            catch (Exception ex)
            {
                Plugin.Logger.LogError($"[GearShiftPatch] {ex}");
            }
        }
    }

    [HarmonyPatch(typeof(VehicleController), nameof(VehicleController.PushTruckServerRpc))]
    internal static class PushTruckPatch
    {
        [HarmonyPostfix]
        private static void Postfix(Vector3 pos, Vector3 dir)
        {
            try
            {
                NetworkManager network = NetworkManager.Singleton;
                if (network == null || !network.IsServer) return;
                // Only the fact of a push is logged; the position and direction are ignored.
                BlackBoxRecorder.AddEvent("PUSHED by hand");
            }
            catch (Exception ex)
            {
                Plugin.Logger.LogError($"[PushTruckPatch] {ex}");
            }
        }
    }

    [HarmonyPatch(typeof(VehicleController), nameof(VehicleController.MagnetCarServerRpc))]
    internal static class MagnetCarPatch
    {
        [HarmonyPostfix]
        private static void Postfix()
        {
            try
            {
                NetworkManager network = NetworkManager.Singleton;
                if (network == null || !network.IsServer) return;
                BlackBoxRecorder.AddEvent("MAGNETTED to the ship");
            }
            catch (Exception ex)
            {
                Plugin.Logger.LogError($"[MagnetCarPatch] {ex}");
            }
        }
    }

    [HarmonyPatch(typeof(VehicleController), nameof(VehicleController.UseTurboBoostServerRpc))]
    internal static class TurboBoostPatch
    {
        [HarmonyPostfix]
        private static void Postfix()
        {
            try
            {
                // Server-only so one physical boost yields exactly one event/trace.
                NetworkManager network = NetworkManager.Singleton;
                if (network == null || !network.IsServer) return;
                // Turbo use goes to JumpTracker instead of being added to the event log here.
                JumpTracker.OnTurbo();
            }
            catch (Exception ex)
            {
                Plugin.Logger.LogError($"[TurboBoostPatch] {ex}");
            }
        }
    }

    [HarmonyPatch(typeof(StartOfRound), nameof(StartOfRound.Start))]
    internal static class StartupPatch
    {
        [HarmonyPostfix]
        private static void Postfix()
        {
            try
            {
                // TestingGate is reset before it registers again. The recorder and trackers are
                // started before the delayed announcement coroutine is queued.
                TestingGate.Reset();
                TestingGate.Register();
                TournamentGate.Register();
                BlackBoxRecorder.EnsureRunning();
                JumpTracker.EnsureRunning();
                HitchDetector.EnsureRunning();
                // The coroutine runs on CoroutineRunner's instance, so the announcement comes
                // three seconds after this postfix instead of blocking it.
                CoroutineRunner.Instance.StartCoroutine(Line());
            }
            catch (Exception ex)
            {
                Plugin.Logger.LogError($"[StartupPatch] {ex}");
            }
        }

        private static IEnumerator Line()
        {
            yield return new WaitForSeconds(3f);
            SuiteAnnounce.MaybeAnnounce("local.simpleblackbox");
        }
    }
}
