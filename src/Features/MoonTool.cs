using System;
using System.Collections;
using System.Linq;
using SimpleBlackBox.Core;
using Unity.Netcode;
using UnityEngine;

namespace SimpleBlackBox.Features
{
    // Moon commands: `/bb moon` lists the moons, `/bb moon <name> [seed]` routes the ship there for free.
    //
    // A name matches the planet name without its number prefix, ignoring case, spaces and punctuation; an
    // exact match is preferred before a substring of the full planet name. A trailing number forces
    // overrideSeedNumber for the next landing, which only the host can set.
    //
    // The route passes the terminal's current credits back to ChangeLevelServerRpc, so nothing is spent.
    internal static class MoonTool
    {
        /// <summary>
        /// Chat parts are expected as "/bb", "moon", then the arguments, so fewer than three parts
        /// means no arguments and the list is shown.
        /// </summary>
        internal static void Handle(string[] parts)
        {
            try
            {
                var sor = StartOfRound.Instance;
                if (sor?.levels == null || sor.levels.Length == 0)
                {
                    ChatUtil.Send("No moon list yet.", false);
                    return;
                }

                if (parts.Length < 3)
                {
                    // Null entries in levels are skipped everywhere. The moon the ship is at now
                    // is marked with "> ".
                    var names = sor.levels.Where(l => l != null)
                        .Select(l => (l.levelID == sor.currentLevelID ? "> " : "") + Short(l.PlanetName));
                    ChatUtil.Send("Moons: " + string.Join(", ", names) + " · Usage: /bb moon <name> [seed]", false);
                    return;
                }

                // Everything after the subcommand is a name, with a trailing number taken as the seed, so
                // multi-word names work without quoting.
                var tokens = parts.Skip(2).ToArray();
                var seed = -1;
                // A seed is taken only when at least one name token is left and the number is
                // non-negative. "/bb moon march 123" gives name "march" and seed 123, while a lone
                // "7" or a trailing "-5" stays part of the name.
                if (tokens.Length >= 2 && int.TryParse(tokens[tokens.Length - 1], out var parsedSeed) && parsedSeed >= 0)
                {
                    seed = parsedSeed;
                    tokens = tokens.Take(tokens.Length - 1).ToArray();
                }

                var wanted = string.Join(" ", tokens);
                var level = Find(sor, wanted);
                if (level == null)
                {
                    ChatUtil.Send("No moon called \"" + wanted + "\". Try /bb moon for the list.", false);
                    return;
                }

                if (!sor.inShipPhase || sor.travellingToNewLevel || sor.shipIsLeaving)
                {
                    ChatUtil.Send("Routing only works in orbit.", false);
                    return;
                }

                // Only the host can set the seed; a client still gets a plain route.
                var isHost = NetworkManager.Singleton != null && NetworkManager.Singleton.IsHost;
                // The seed is applied before the already-here check, so the host can fix the seed
                // for the moon the ship is already at.
                if (seed >= 0)
                {
                    if (!isHost)
                    {
                        ChatUtil.Send(
                            $"Routing to {Short(level.PlanetName)}; the seed has to be set by the host (/bb seed {seed}).", false);
                    }
                    else
                    {
                        sor.overrideRandomSeed = true;
                        sor.overrideSeedNumber = seed;
                        Plugin.Logger.LogInfo($"[MoonTool] seed forced to {seed}.");
                    }
                }

                if (sor.currentLevelID == level.levelID)
                {
                    ChatUtil.Send($"Already at {Short(level.PlanetName)}" +
                                  (seed >= 0 && isHost ? $", seed {seed} for the next landing." : "."), false);
                    return;
                }

                CoroutineRunner.Instance.StartCoroutine(Route(sor, level, seed, isHost));
            }
            catch (Exception e)
            {
                Plugin.Logger.LogError($"[MoonTool.Handle] {e}");
                ChatUtil.Send("Couldn't route — see the BepInEx log.", false);
            }
        }

        private static IEnumerator Route(StartOfRound sor, SelectableLevel level, int seed, bool host)
        {
            var terminal = UnityEngine.Object.FindObjectOfType<Terminal>();
            // The group's own credit total goes back to the server unchanged, which is why routing
            // costs nothing. With no terminal found, 0 is passed.
            var credits = terminal != null ? terminal.groupCredits : 0;

            sor.ChangeLevelServerRpc(level.levelID, credits);

            // Polls every 0.25 s of real time for up to 15 s, about 60 checks. Realtime waits keep
            // working if timeScale changes.
            var deadline = Time.realtimeSinceStartup + 15f;
            while (sor.currentLevelID != level.levelID && Time.realtimeSinceStartup < deadline)
            {
                yield return new WaitForSecondsRealtime(0.25f);
            }

            if (sor.currentLevelID != level.levelID)
            {
                ChatUtil.Send("The ship didn't take the route to " + Short(level.PlanetName) + ".", false);
                Plugin.Logger.LogWarning($"[MoonTool] route to {level.levelID} didn't take.");
                yield break;
            }

            ChatUtil.Send("Routed to " + Short(level.PlanetName) + " for free" +
                          (seed >= 0 && host ? $", seed {seed}" : "") + $" (credits still ${credits}).", true);
            Plugin.Logger.LogInfo($"[MoonTool] routed to {level.PlanetName} (id {level.levelID}), credits untouched.");
        }

        private static SelectableLevel Find(StartOfRound sor, string name)
        {
            var want = Squash(name);
            // An exact short-name match wins over a substring match, even when a substring match
            // comes earlier in the list. A name made only of spaces or punctuation squashes to "",
            // which every planet name contains, so it picks the first non-null level.
            return sor.levels.FirstOrDefault(l => l != null && Squash(Short(l.PlanetName)) == want)
                   ?? sor.levels.FirstOrDefault(l => l != null && Squash(l.PlanetName).Contains(want));
        }

        private static string Short(string planet)
        {
            if (string.IsNullOrEmpty(planet))
            {
                return planet;
            }

            var space = planet.IndexOf(' ');
            // The prefix is stripped only when the name starts with a digit and has a space after
            // the first character: "41 Experimentation" gives "Experimentation". Other names are
            // kept whole.
            return space > 0 && char.IsDigit(planet[0]) ? planet.Substring(space + 1) : planet;
        }

        private static string Squash(string s) =>
            new string((s ?? "").ToLowerInvariant().Where(char.IsLetterOrDigit).ToArray());
    }
}
