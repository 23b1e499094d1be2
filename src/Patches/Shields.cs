/*
 * Harmony prefixes that let the test shields swallow cruiser damage, stress and destruction, and
 * the local player's damage and death. Each prefix returns true to run the game's method and false
 * to skip it. It skips only while its TestShield flag is on and TournamentGate is inactive, and
 * then reports the prevented amount or cause through a TestShield notify method. Cruiser patches
 * follow CruiserInvuln, and player patches follow GodMode.
 */
using System;
using HarmonyLib;
using GameNetcodeStuff;
using SimpleBlackBox.Core;
using SimpleBlackBox.Features;
using Unity.Netcode;

namespace SimpleBlackBox.Patches
{
    /// <summary>Prefix patches that block damage when <see cref="TestShield"/> flags are
    /// up (and tournament mode is not active). Each Prefix wraps its body in
    /// try/catch+Logger and falls through to the real method on any exception.</summary>
    [HarmonyPatch(typeof(VehicleController), nameof(VehicleController.DealDamageServerRpc))]
    internal static class ShieldDealDamagePatch
    {
        [HarmonyPrefix]
        private static bool Prefix(int amount)
        {
            try
            {
                // Checking TournamentGate here, and not only in the command router, means a flag
                // left on from before has no effect once tournament mode starts.
                if (!TestShield.CruiserInvuln || TournamentGate.Active) return true;
                // The amount is reported before the original method is skipped, so the notice
                // shows the damage that would have been dealt.
                TestShield.NotifyCruiserDamageSaved(amount);
                return false;
            }
            catch (Exception ex)
            {
                Plugin.Logger!.LogError($"[ShieldDealDamagePatch] {ex}");
                return true;
            }
        }
    }

    [HarmonyPatch(typeof(VehicleController), nameof(VehicleController.DealPermanentDamage))]
    internal static class ShieldPermanentDamagePatch
    {
        [HarmonyPrefix]
        private static bool Prefix(int damageAmount)
        {
            try
            {
                if (!TestShield.CruiserInvuln || TournamentGate.Active) return true;
                // The "permanent" label sets this notice apart from ordinary cruiser damage.
                TestShield.NotifyCruiserDamageSaved(damageAmount, "permanent");
                return false;
            }
            catch (Exception ex)
            {
                Plugin.Logger!.LogError($"[ShieldPermanentDamagePatch] {ex}");
                return true;
            }
        }
    }

    [HarmonyPatch(typeof(VehicleController), nameof(VehicleController.SetInternalStress))]
    internal static class ShieldStressPatch
    {
        // No notification here — stress is set continuously, so reporting each
        // blocked call would just be noise.
        [HarmonyPrefix]
        private static bool Prefix()
        {
            // Returns false, skipping the original, only when invulnerability is on outside
            // tournament mode. As a bare flag read, it has no try/catch.
            return !TestShield.CruiserInvuln || TournamentGate.Active;
        }
    }

    [HarmonyPatch(typeof(VehicleController), nameof(VehicleController.DestroyCarServerRpc))]
    internal static class ShieldDestroyRpcPatch
    {
        [HarmonyPrefix]
        private static bool Prefix()
        {
            try
            {
                if (!TestShield.CruiserInvuln || TournamentGate.Active) return true;
                // Both destruction entry points are blocked: the server RPC here and DestroyCar
                // below, whose notice is labelled "local path".
                TestShield.NotifyCruiserDestructionSaved();
                return false;
            }
            catch (Exception ex)
            {
                Plugin.Logger!.LogError($"[ShieldDestroyRpcPatch] {ex}");
                return true;
            }
        }
    }

    [HarmonyPatch(typeof(VehicleController), nameof(VehicleController.DestroyCar))]
    internal static class ShieldDestroyPatch
    {
        [HarmonyPrefix]
        private static bool Prefix()
        {
            try
            {
                if (!TestShield.CruiserInvuln || TournamentGate.Active) return true;
                TestShield.NotifyCruiserDestructionSaved("local path");
                return false;
            }
            catch (Exception ex)
            {
                Plugin.Logger!.LogError($"[ShieldDestroyPatch] {ex}");
                return true;
            }
        }
    }

    [HarmonyPatch(typeof(PlayerControllerB), nameof(PlayerControllerB.DamagePlayer))]
    internal static class ShieldPlayerDamagePatch
    {
        [HarmonyPrefix]
        private static bool Prefix(PlayerControllerB __instance, int damageNumber, CauseOfDeath causeOfDeath, bool fallDamage)
        {
            try
            {
                if (!TestShield.GodMode || TournamentGate.Active) return true;
                // Only the local controller is shielded. Damage calls for any other player's
                // controller run normally on this machine.
                if (__instance != GameNetworkManager.Instance?.localPlayerController) return true;
                // Fall damage appends ", fall" after the cause name, for example "<cause>, fall".
                TestShield.NotifyPlayerDamageSaved(damageNumber, $"{causeOfDeath}{(fallDamage ? ", fall" : "")}");
                return false;
            }
            catch (Exception ex)
            {
                Plugin.Logger!.LogError($"[ShieldPlayerDamagePatch] {ex}");
                return true;
            }
        }
    }

    [HarmonyPatch(typeof(PlayerControllerB), nameof(PlayerControllerB.KillPlayer))]
    internal static class ShieldPlayerKillPatch
    {
        [HarmonyPrefix]
        private static bool Prefix(PlayerControllerB __instance, CauseOfDeath causeOfDeath)
        {
            try
            {
                if (!TestShield.GodMode || TournamentGate.Active) return true;
                if (__instance != GameNetworkManager.Instance?.localPlayerController) return true;
                // A death is blocked the same way as damage, and only the cause name is reported.
                TestShield.NotifyPlayerDeathSaved(causeOfDeath.ToString());
                return false;
            }
            catch (Exception ex)
            {
                Plugin.Logger!.LogError($"[ShieldPlayerKillPatch] {ex}");
                return true;
            }
        }
    }
}
