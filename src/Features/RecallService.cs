/*
 * Each command checks the property kind first, reports problems through chat instead of throwing,
 * and catches and logs any exception. Log reads the position and Euler angles of the local player
 * or of the first VehicleController found, tags them with the current planet name, and hands a
 * RecallVar to VarStore keyed by kind and name. Move looks that variable up, refuses unless the
 * current planet matches the recorded one, then teleports the player at once or starts a coroutine
 * on CoroutineRunner for the cruiser. Object words pass through NormalizeObject, so aliases reach
 * the same two cases in both commands.
 */
using System;
using System.Collections;
using System.Linq;
using SimpleBlackBox.Core;
using Unity.Netcode;
using UnityEngine;

namespace SimpleBlackBox.Features
{
    // `/log` position variables: record the local player's or the cruiser's position on the current moon and
    // move either back there later. A variable only applies on the moon it was recorded on.
    internal static class RecallService
    {
        internal static void Log(string objectToken, string kind, string name)
        {
            try
            {
                // ValidateKind has already sent the chat message on failure, so returning quietly
                // here is enough.
                if (!ValidateKind(kind))
                {
                    return;
                }

                // Null means there is no current level or its planet name is empty; otherwise the
                // name is stored as the variable's moon tag and compared again in Move.
                var planet = CurrentPlanet();
                if (planet == null)
                {
                    ChatUtil.Send("Not on a moon yet.", false);
                    return;
                }

                // "player" becomes "me", and "truck" or "car" become "cruiser"; any other token
                // keeps its own text and falls to the default case.
                var obj = NormalizeObject(objectToken);
                Vector3 pos;
                Vector3 rot;
                string sourceName;
                switch (obj)
                {
                    case "me":
                        var player = GameNetworkManager.Instance?.localPlayerController;
                        if (player == null)
                        {
                            ChatUtil.Send("No local player found.", false);
                            return;
                        }

                        pos = player.transform.position;
                        rot = player.transform.eulerAngles;
                        sourceName = "me";
                        break;
                    case "cruiser":
                        // FindObjectOfType returns a single VehicleController, so with several
                        // cruisers only that one is recorded.
                        var vehicle = UnityEngine.Object.FindObjectOfType<VehicleController>();
                        if (vehicle == null)
                        {
                            ChatUtil.Send("No cruiser found.", false);
                            return;
                        }

                        pos = vehicle.transform.position;
                        rot = vehicle.transform.eulerAngles;
                        sourceName = "cruiser";
                        break;
                    default:
                        ChatUtil.Send("Unknown object \"" + objectToken + "\" — use me or cruiser.", false);
                        return;
                }

                // Rot keeps all three Euler angles: MovePlayer uses only the y angle as the
                // facing, while the cruiser uses the full rotation.
                var log = new RecallVar
                {
                    Kind = kind,
                    Name = name,
                    SourceObject = sourceName,
                    Planet = planet,
                    Pos = pos,
                    Rot = rot,
                };

                // Set returns true when a variable with the same kind and name was already stored,
                // which picks "Updated" over "Stored".
                var existed = VarStore.Set(log);
                ChatUtil.Send($"{(existed ? "Updated" : "Stored")} pos {name}: {sourceName} @ {planet} " +
                              $"({VarStore.FormatVec3(pos)}).", false);
            }
            catch (Exception e)
            {
                Plugin.Logger.LogError($"[RecallService.Log] {e}");
            }
        }

        internal static void Move(string objectToken, string kind, string name)
        {
            try
            {
                if (!ValidateKind(kind))
                {
                    return;
                }

                // The lookup comes before the planet check, so a missing name is reported even
                // when not on a moon.
                var v = VarStore.Get(kind, name);
                if (v == null)
                {
                    ChatUtil.Send($"No {kind} variable \"{name}\". /log list shows what's stored.", false);
                    return;
                }

                var planet = CurrentPlanet();
                if (planet == null)
                {
                    ChatUtil.Send("Not on a moon yet.", false);
                    return;
                }

                // The comparison ignores case, so a variable recorded on "Experimentation" still
                // matches "experimentation"; any other moon is refused.
                if (!string.Equals(planet, v.Planet, StringComparison.OrdinalIgnoreCase))
                {
                    ChatUtil.Send($"pos {v.Name} was recorded on {v.Planet} — you're on {planet}. " +
                                  $"Refusing (terrain differs).", false);
                    return;
                }

                switch (NormalizeObject(objectToken))
                {
                    case "me":
                        MovePlayer(v);
                        break;
                    case "cruiser":
                        MoveCruiser(v);
                        break;
                    default:
                        ChatUtil.Send("Unknown object \"" + objectToken + "\" — use me or cruiser.", false);
                        break;
                }
            }
            catch (Exception e)
            {
                Plugin.Logger.LogError($"[RecallService.Move] {e}");
            }
        }

        private static void MovePlayer(RecallVar v)
        {
            var player = GameNetworkManager.Instance?.localPlayerController;
            if (player == null)
            {
                ChatUtil.Send("No local player found.", false);
                return;
            }

            player.TeleportPlayer(v.Pos, true, v.Rot.y, false, true);
            ChatUtil.Send($"Moved you to pos {v.Name} ({VarStore.FormatVec3(v.Pos)}).", false);
        }

        private static void MoveCruiser(RecallVar v)
        {
            var vehicle = UnityEngine.Object.FindObjectOfType<VehicleController>();
            if (vehicle == null)
            {
                ChatUtil.Send("No cruiser found.", false);
                return;
            }

            // The checks run in order and the first failing one sends its message and stops, so a
            // destroyed car is reported before one that is magneted or occupied.
            if (vehicle.carDestroyed)
            {
                ChatUtil.Send("The cruiser is destroyed.", false);
                return;
            }

            if (vehicle.magnetedToShip)
            {
                ChatUtil.Send("The cruiser is magnetted to the ship — detach it first.", false);
                return;
            }

            if (vehicle.currentDriver != null || vehicle.currentPassenger != null)
            {
                ChatUtil.Send("Someone is in the cruiser — teleporting it out from under them would end badly.", false);
                return;
            }

            // The cruiser move has to wait for physics steps, so it runs as a coroutine instead of
            // inline.
            CoroutineRunner.Instance.StartCoroutine(TeleportCruiser(vehicle, v));
        }

        private static IEnumerator TeleportCruiser(VehicleController vehicle, RecallVar v)
        {
            var rot = Quaternion.Euler(v.Rot);
            var main = vehicle.mainRigidbody;
            // The original kinematic state is kept so that only a main body that was simulated
            // before gets switched back to physics at the end.
            var wasKinematic = main != null && main.isKinematic;

            // The server has to own the car, or the owning client's sync moves it straight back.
            var netObj = vehicle.GetComponent<NetworkObject>();
            if (netObj != null && !netObj.IsOwnedByServer)
            {
                netObj.ChangeOwnership(NetworkManager.ServerClientId);
                Plugin.Logger?.LogInfo("[Recall] reclaimed cruiser ownership from a client before teleport.");
            }

            // The child bodies are collected once and reused after the wait, so both passes touch
            // the same set.
            var bodies = vehicle.GetComponentsInChildren<Rigidbody>();
            foreach (var body in bodies)
            {
                // Any speed the car carries is cleared before the jump so it doesn't keep moving
                // at the new spot.
                if (body != null && !body.isKinematic)
                {
                    body.velocity = Vector3.zero;
                    body.angularVelocity = Vector3.zero;
                }
            }

            if (main != null)
            {
                // With the main body kinematic, physics doesn't push against the transform set
                // below during the wait.
                main.isKinematic = true;
            }

            vehicle.transform.SetPositionAndRotation(v.Pos, rot);
            // SyncTransforms pushes the new transform into the physics scene at once rather than
            // at the next simulation step.
            Physics.SyncTransforms();

            // Two fixed updates pass before the bodies are released, giving physics time to settle
            // at the new place.
            yield return new WaitForFixedUpdate();
            yield return new WaitForFixedUpdate();

            // The main body is kinematic at this point and is skipped here; its velocities are
            // cleared separately when it is released below.
            foreach (var body in bodies)
            {
                if (body != null && !body.isKinematic)
                {
                    body.velocity = Vector3.zero;
                    body.angularVelocity = Vector3.zero;
                }
            }

            // If the main body was kinematic before the teleport, it stays kinematic.
            if (main != null && !wasKinematic)
            {
                main.isKinematic = false;
                main.velocity = Vector3.zero;
                main.angularVelocity = Vector3.zero;
            }

            // The synced fields and the client RPC carry the same target, with 0 for both trailing
            // float arguments, so other clients place the car where the host put it.
            vehicle.syncedPosition = v.Pos;
            vehicle.syncedRotation = rot;
            vehicle.SyncCarPositionClientRpc(v.Pos, v.Rot, 0f, 0f);
            ChatUtil.Send($"Moved the cruiser to pos {v.Name} ({VarStore.FormatVec3(v.Pos)}).", false);
        }

        internal static void Delete(string kind, string name)
        {
            try
            {
                if (!ValidateKind(kind))
                {
                    return;
                }

                // Remove returns false when no variable has this kind and name, which gives the
                // "No … variable" reply.
                if (VarStore.Remove(kind, name))
                {
                    ChatUtil.Send($"Deleted {kind} {name}.", false);
                }
                else
                {
                    ChatUtil.Send($"No {kind} variable \"{name}\".", false);
                }
            }
            catch (Exception e)
            {
                Plugin.Logger.LogError($"[RecallService.Delete] {e}");
            }
        }

        internal static void List()
        {
            try
            {
                // Sorting by kind and then by name gives a stable order, and each variable goes
                // out as its own chat line.
                var vars = VarStore.All.OrderBy(v => v.Kind).ThenBy(v => v.Name).ToList();
                if (vars.Count == 0)
                {
                    ChatUtil.Send("Nothing stored. Usage: /log <me|cruiser> pos <name>", false);
                    return;
                }

                foreach (var v in vars)
                {
                    ChatUtil.Send($"{v.Kind} {v.Name} — {v.SourceObject} @ {v.Planet} ({VarStore.FormatVec3(v.Pos)})", false);
                }
            }
            catch (Exception e)
            {
                Plugin.Logger.LogError($"[RecallService.List] {e}");
            }
        }

        private static bool ValidateKind(string kind)
        {
            // The check is case-sensitive, so "Pos" or "POS" is rejected.
            if (kind == "pos")
            {
                return true;
            }

            ChatUtil.Send("Unknown property \"" + kind + "\" — supported: pos.", false);
            return false;
        }

        private static string NormalizeObject(string token)
        {
            // A null token is switched on as an empty string, but the default case returns the
            // original token, which is still null.
            switch ((token ?? "").ToLowerInvariant())
            {
                case "me":
                case "player":
                    return "me";
                case "cruiser":
                case "truck":
                case "car":
                    return "cruiser";
                default:
                    return token;
            }
        }

        private static string CurrentPlanet()
        {
            // The full PlanetName is returned, number prefix included, and that exact string is
            // both stored and compared.
            var level = StartOfRound.Instance?.currentLevel;
            if (level == null || string.IsNullOrEmpty(level.PlanetName))
            {
                return null;
            }

            return level.PlanetName;
        }
    }
}
