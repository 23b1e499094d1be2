/*
 * Turns one command line, with its chat prefix already removed, into an action and reports the
 * outcome through ChatUtil.Send. Route splits the line on spaces and applies the tournament and
 * testing gates to the mod roots. It then dispatches bb/blackbox subcommands to the recorder,
 * analyzer, jump, seed, moon and key tools, flips ModConfig and TestShield flags, forwards
 * host-only recall roots to RecallService and answers help topics. Its boolean result tells the
 * caller whether the line was consumed. The chat patch runs IsSenderTheLocalPlayer before routing
 * anything.
 */
using System;
using System.Collections.Generic;
using SimpleBlackBox.Core;
using SimpleBlackBox.Features;
using Unity.Netcode;

namespace SimpleBlackBox
{
    /// <summary>Parses "/bb ..." (and "/help blackbox") once both entry points
    /// — chat and the terminal screen — have boiled their input down to the
    /// same canonical line. Kept out of the Harmony patches so the patches
    /// stay thin pass-throughs.</summary>
    internal static class CommandRouter
    {
        /// <summary>Whether a chat message came from THIS machine's player: the
        /// sender id must match the local controller's playerClientId or
        /// actualClientId. A negative playerId is treated as local.</summary>
        internal static bool IsSenderTheLocalPlayer(int playerId)
        {
            // Matching either the playerClientId or the actualClientId lets an id in either
            // numbering count as local. Any exception yields false.
            try
            {
                // Negative ids return true before any lookup, so they are routed even when no
                // local controller exists.
                if (playerId < 0) return true;
                var local = GameNetworkManager.Instance?.localPlayerController;
                // Without a local controller no id can match, so the message is treated as someone
                // else's.
                if (local == null) return false;
                // Example: with playerClientId 0 and actualClientId 3, ids 0 and 3 both return
                // true and id 1 returns false.
                return playerId == (int)local.playerClientId
                    || playerId == (int)local.actualClientId;
            }
            catch (Exception ex)
            {
                // A failure counts as not local, so the chat patch lets the message through
                // instead of consuming it.
                Plugin.Logger!.LogError($"[CommandRouter.IsSenderTheLocalPlayer] {ex}");
                return false;
            }
        }

        /// <summary>Resolve a player by name (case-/space-insensitive substring match against username).
        /// If exactly one match and it is the local player → toggle god mode. Reports ambiguity or no-match in chat.</summary>
        private static void HandleGodByName(string name, string toggle)
        {
            // Only the local player's flag can change here. A unique match on anyone else gets an
            // explanatory reply and no state change.
            try
            {
                var round = StartOfRound.Instance;
                var me = GameNetworkManager.Instance?.localPlayerController;
                // The comparison uses Unity's null check, which also treats a destroyed controller
                // as null.
                if (round?.allPlayerScripts == null || me == null)
                {
                    ChatUtil.Send("No lobby.");
                    return;
                }

                // Spaces are removed and case is folded on both sides, so "john d" becomes "johnd"
                // and matches "JohnDoe". The test is a substring match, so "al" hits both "Alice"
                // and "Sally" and is reported as ambiguous.
                string needle = name.Replace(" ", string.Empty).ToLowerInvariant();
                var matches = new List<GameNetcodeStuff.PlayerControllerB>();
                foreach (var p in round.allPlayerScripts)
                {
                    // Null slots and controllers whose isPlayerControlled is false are skipped, so
                    // they never count as matches.
                    if (p == null || !p.isPlayerControlled) continue;
                    string haystack = (p.playerUsername ?? "").Replace(" ", string.Empty).ToLowerInvariant();
                    if (haystack.Contains(needle)) matches.Add(p);
                }

                // No match at all gets a reply that quotes the name exactly as typed, before
                // spaces were stripped.
                if (matches.Count == 0)
                {
                    ChatUtil.Send($"No player matching \"{name}\".");
                    return;
                }
                // Two or more matches list every matching username and change nothing, so the user
                // can retype a longer fragment.
                if (matches.Count > 1)
                {
                    var names = new List<string>();
                    foreach (var m in matches) names.Add(m.playerUsername);
                    ChatUtil.Send($"Ambiguous: {string.Join(", ", names)}. Be more specific.");
                    return;
                }

                var target = matches[0];
                // With exactly one match, this is the only branch that writes TestShield.GodMode.
                if (target == me)
                {
                    // Any toggle other than "on" turns god mode off. Route passes "on" when no
                    // trailing toggle was typed.
                    TestShield.GodMode = toggle == "on";
                    ChatUtil.Send(TestShield.GodMode
                        ? "🛡 God mode ON for you (session only — resets on restart)."
                        : "God mode OFF.");
                    return;
                }

                // Another player — their damage is handled on their own machine.
                ChatUtil.Send($"Can't shield {target.playerUsername} from here — their deaths run on THEIR machine. Have them install SimpleBlackBox and type /bb god on themselves.");
            }
            catch (Exception ex)
            {
                // Errors are only logged, and no chat reply is sent.
                Plugin.Logger!.LogError($"[HandleGodByName] {ex}");
            }
        }

        /// <summary>Handle one canonical command line (no prefix / "/help" prefix).
        /// Returns true if it was a blackbox command and has been handled.</summary>
        internal static bool Route(string raw)
        {
            // Any exception below is caught at the end of this method and reported, so callers
            // always get a boolean back.
            try
            {
                // Empty or whitespace-only lines are not ours, so the caller leaves them to the
                // game.
                if (string.IsNullOrWhiteSpace(raw)) return false;
                // RemoveEmptyEntries collapses repeated spaces, so "bb   report" yields ["bb",
                // "report"]. The whitespace check above guarantees that parts[0] exists.
                string[] parts = raw.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                // Only the root is lowered here. Later arguments are lowered case by case, and
                // recall names keep the case they were typed in.
                string root = parts[0].ToLowerInvariant();

                // Gates: mod commands are refused while tournament mode is active,
                // or while someone without SimpleBlackBox is in the lobby.
                bool isModCommand = root == "bb" || root == "blackbox" || root == "log" || root == "move" || root == "delete";
                // Only these five roots are gated, so "help" and unknown roots skip both checks
                // and help stays available in tournament mode. Tournament is checked first, so its
                // message wins when both gates apply.
                if (isModCommand && TournamentGate.Active)
                {
                    ChatUtil.Send("Tournament mode: mod commands are off until the run ends.");
                    // Returning true consumes the refused command, so it is not posted to chat.
                    return true;
                }
                if (isModCommand && !TestingGate.Unlocked)
                {
                    ChatUtil.Send("SimpleBlackBox is a testing tool: its commands are off while someone without SimpleBlackBox is in the lobby. They work again when you're alone, or when everyone has SimpleBlackBox.");
                    return true;
                }

                switch (root)
                {
                    // ——— recorder & tools ———
                    case "bb":
                    case "blackbox":
                    {
                        // A bare "/bb" leaves sub empty and falls to the status case.
                        string sub = parts.Length >= 2 ? parts[1].ToLowerInvariant() : "";
                        switch (sub)
                        {
                            case "":
                                // Status line; when the recorder is off there is no buffer to describe.
                                if (!ModConfig.Enabled.Value)
                                {
                                    // With the recorder off, the buffer and incident counts are
                                    // left out, but the auto, feedback and shield status still
                                    // show.
                                    ChatUtil.Send(
                                        $"Recorder: OFF — not recording, /bb report has nothing to analyze. Turn on with /bb on."
                                        + $" · auto={(ModConfig.AutoReport.Value ? "on" : "off")} feedback={(ModConfig.JumpFeedback.Value ? "on" : "off")}"
                                        + $" · {TestShield.StatusFragment()}");
                                    break;
                                }
                                // Example output: "Recorder: ON · 1200 samples buffered · 2
                                // incident(s) this session · auto=off feedback=on · " followed by
                                // the shield fragment.
                                ChatUtil.Send(
                                    $"Recorder: ON · "
                                    + $"{BlackBoxRecorder.Buffer.Count} samples buffered · "
                                    + $"{BlackBoxRecorder.IncidentsThisSession} incident(s) this session · "
                                    + $"auto={(ModConfig.AutoReport.Value ? "on" : "off")} feedback={(ModConfig.JumpFeedback.Value ? "on" : "off")}"
                                    + $" · {TestShield.StatusFragment()}");
                                break;
                            case "invuln":
                            {
                                string switchArg = parts.Length >= 3 ? parts[2].ToLowerInvariant() : "";
                                if (switchArg == "on")
                                {
                                    TestShield.CruiserInvuln = true;
                                    ChatUtil.Send("🛡 Cruiser invulnerability ON (session only — resets on restart).");
                                }
                                else if (switchArg == "off")
                                {
                                    TestShield.CruiserInvuln = false;
                                    ChatUtil.Send("Cruiser invulnerability OFF.");
                                }
                                else
                                {
                                    ChatUtil.Send($"Cruiser invulnerability is {(TestShield.CruiserInvuln ? "ON" : "off")}. Usage: /bb invuln on|off");
                                }
                                break;
                            }
                            case "god":
                            {
                                // Usage shapes:
                                //   /bb god              → status
                                //   /bb god on|off        → applies to the local player
                                //   /bb god <name…> on|off → resolves a player by name
                                string firstArg = parts.Length >= 3 ? parts[2].ToLowerInvariant() : "";
                                // lastArg is read only when there are four or more parts, that is,
                                // at least one name word plus a possible toggle. With three parts,
                                // the single argument is resolved by firstArg below.
                                string? lastArg = parts.Length >= 4 ? parts[parts.Length - 1].ToLowerInvariant() : null;

                                // "god" alone, or "god" followed by "on"/"off" (no name).
                                if (firstArg == "on")
                                {
                                    // Because on and off are checked before any name, "/bb god on
                                    // bob" toggles the local player and ignores "bob".
                                    TestShield.GodMode = true;
                                    ChatUtil.Send("🛡 God mode ON for you (session only — resets on restart).");
                                    break;
                                }
                                if (firstArg == "off")
                                {
                                    TestShield.GodMode = false;
                                    ChatUtil.Send("God mode OFF.");
                                    break;
                                }
                                if (firstArg == "")
                                {
                                    ChatUtil.Send($"God mode is {(TestShield.GodMode ? "ON" : "off")}. Usage: /bb god on|off  (or /bb god <name> on|off)");
                                    break;
                                }

                                // Next token is the start of a player name. Format:
                                // "/bb god <name words…> on|off"
                                // Take everything from index 2 onward, strip any trailing
                                // "on"/"off", and treat the rest as the name.
                                bool toggleLast = lastArg == "on" || lastArg == "off";
                                // Worked example: "bb god john doe off" has 5 parts and lastArg
                                // "off", so nameEnd = 5 - 2 - 1 = 2 and the name is "john doe".
                                // "bb god alice" has 3 parts and lastArg null, so nameEnd = 1 and
                                // the name is "alice".
                                int nameEnd = parts.Length - 2 - (toggleLast ? 1 : 0); // number of name words
                                // Math.Max keeps the word count at least 1, so string.Join always
                                // takes at least the word at index 2, which exists because
                                // firstArg was non-empty.
                                string name = string.Join(" ", parts, 2, Math.Max(1, nameEnd));
                                // With no trailing toggle, the request defaults to "on".
                                HandleGodByName(name, toggleLast ? lastArg! : "on");
                                break;
                            }
                            case "report":
                                // The report is refused only when the recorder is off and the
                                // buffer is empty. With the recorder off but samples still
                                // buffered, it runs.
                                if (!ModConfig.Enabled.Value && BlackBoxRecorder.Buffer.Count == 0)
                                {
                                    ChatUtil.Send("Recorder is OFF — no telemetry to analyze. Turn on with /bb on.");
                                    break;
                                }
                                BlackBoxAnalyzer.Report();
                                break;
                            case "jumps":
                                JumpTracker.ReportJumps();
                                break;
                            case "wheels":
                                JumpTracker.ReportWheels();
                                break;
                            case "seed":
                                // SeedTool and MoonTool receive the whole parts array, including
                                // "bb" and the subcommand word, and parse their own arguments from
                                // it.
                                SeedTool.Handle(parts);
                                break;
                            case "moon":
                                MoonTool.Handle(parts);
                                break;
                            case "keyspy":
                                KeySpy.Run();
                                break;
                            case "hp":
                            {
                                string sw = parts.Length >= 3 ? parts[2].ToLowerInvariant() : "";
                                // hp, feedback and auto write ModConfig entries rather than
                                // TestShield session flags. Any word other than on or off only
                                // reports the current value.
                                if (sw == "on") { ModConfig.ShowHealth.Value = true; ChatUtil.Send("HP display ON."); }
                                else if (sw == "off") { ModConfig.ShowHealth.Value = false; ChatUtil.Send("HP display OFF."); }
                                else ChatUtil.Send($"HP display is {(ModConfig.ShowHealth.Value ? "ON" : "off")}. Usage: /bb hp on|off");
                                break;
                            }
                            case "feedback":
                            {
                                string sw = parts.Length >= 3 ? parts[2].ToLowerInvariant() : "";
                                if (sw == "on") { ModConfig.JumpFeedback.Value = true; ChatUtil.Send("Jump feedback ON."); }
                                else if (sw == "off") { ModConfig.JumpFeedback.Value = false; ChatUtil.Send("Jump feedback OFF."); }
                                else ChatUtil.Send($"Jump feedback is {(ModConfig.JumpFeedback.Value ? "ON" : "off")}. Usage: /bb feedback on|off");
                                break;
                            }
                            case "auto":
                            {
                                string sw = parts.Length >= 3 ? parts[2].ToLowerInvariant() : "";
                                if (sw == "on")
                                {
                                    ModConfig.AutoReport.Value = true;
                                    // Turning auto reports on while the recorder is off still sets
                                    // the flag, but the reply warns that nothing will fire until
                                    // the recorder is enabled.
                                    ChatUtil.Send(ModConfig.Enabled.Value
                                        ? "Auto crash reports ON."
                                        : "Auto crash reports ON — but the recorder is OFF, so nothing will fire until /bb on.");
                                }
                                else if (sw == "off") { ModConfig.AutoReport.Value = false; ChatUtil.Send("Auto crash reports OFF."); }
                                else ChatUtil.Send($"Auto crash reports are {(ModConfig.AutoReport.Value ? "ON" : "off")}. Usage: /bb auto on|off");
                                break;
                            }
                            case "on":
                                // Only the config entry is changed here. The recorder and jump
                                // tracking read Enabled themselves.
                                ModConfig.Enabled.Value = true;
                                ChatUtil.Send("Recorder ON — buffering telemetry.");
                                break;
                            case "off":
                                ModConfig.Enabled.Value = false;
                                ChatUtil.Send("Recorder OFF.");
                                break;
                            default:
                                // Unknown subcommands get the usage line and still count as
                                // handled, so they never reach chat.
                                ChatUtil.Send("Usage: /bb [report | jumps | seed | auto on|off | feedback on|off | hp on|off | invuln on|off | god on|off | on|off]");
                                break;
                        }
                        break;
                    }
                    // ——— recall (host-only) ———
                    case "log":
                    case "move":
                    case "delete":
                        // The host check comes after both gates. A missing NetworkManager
                        // singleton is refused the same way as a client.
                        if (NetworkManager.Singleton == null || !NetworkManager.Singleton.IsHost)
                        {
                            ChatUtil.Send("Recall commands (/log /move /delete) are host-only.");
                            break;
                        }
                        // The inner switch reuses root, so its default branch can only be
                        // "delete".
                        switch (root)
                        {
                            case "log":
                                // For /log, the target and kind are lowered and the name in
                                // parts[3] keeps its case. "/log me pos Base" passes ("me", "pos",
                                // "Base"). Any other part count gets the usage line.
                                if (parts.Length == 1 || (parts.Length == 2 && parts[1].ToLowerInvariant() == "list"))
                                    RecallService.List();
                                else if (parts.Length == 4)
                                    RecallService.Log(parts[1].ToLowerInvariant(), parts[2].ToLowerInvariant(), parts[3]);
                                else ChatUtil.Send("Usage: /log <me|cruiser> pos <name>  |  /log list");
                                break;
                            case "move":
                                if (parts.Length == 4)
                                    RecallService.Move(parts[1].ToLowerInvariant(), parts[2].ToLowerInvariant(), parts[3]);
                                else ChatUtil.Send("Usage: /move <me|cruiser> pos <name>");
                                break;
                            default: // delete
                                // delete takes only a kind and a name, so exactly three parts are
                                // required.
                                if (parts.Length == 3)
                                    RecallService.Delete(parts[1].ToLowerInvariant(), parts[2]);
                                else ChatUtil.Send("Usage: /delete pos <name>");
                                break;
                        }
                        break;
                    // ——— help ———
                    // Every subcommand, in one place, for "/help blackbox" (also bb,
                    // simpleblackbox, recall); a bare "/help" gets a pointer to it.
                    case "help":
                    {
                        // Help is not gated, so it answers even while mod commands are refused.
                        string topic = parts.Length >= 2 ? parts[1].ToLowerInvariant() : "";
                        // A bare "/help" is consumed with a one-line pointer to the full topic.
                        if (topic == "")
                            ChatUtil.Send("SimpleBlackBox — /help blackbox");
                        else if (topic == "blackbox" || topic == "bb" || topic == "simpleblackbox" || topic == "recall")
                        {
                            // Each line is a separate message, so the terminal capture collects
                            // them as separate entries.
                            ChatUtil.Send("Cruiser flight recorder: telemetry at 10 Hz + every collision/damage/stress event.");
                            ChatUtil.Send("/bb = status · /bb report = analyze now · /bb jumps = jump stats + best turbo timing · /bb wheels · /bb feedback on|off · /bb auto on|off · /bb on|off");
                            ChatUtil.Send("Test shields (session-only, report every hit prevented): /bb invuln on|off (cruiser) · /bb god [name] on|off (you)");
                            ChatUtil.Send("Seeds (host): /bb seed <number|off> forces the next landing · /bb seed scan <moon> <interior> [count] [from n] · /bb seed dump");
                            ChatUtil.Send("Moons: /bb moon lists them · /bb moon <name> [seed] routes there for free (no terminal cost).");
                            ChatUtil.Send("HUD and keys: /bb hp on|off shows your HP · /bb keyspy logs every key action for 15s.");
                            ChatUtil.Send("Recall (host): /log <me|cruiser> pos <name> · /move <me|cruiser> pos <name> · /log list · /delete pos <name>");
                            ChatUtil.Send("Auto post-mortem on explosion/occupant death. Files: BepInEx/config/SimpleBlackBox/ (incidents + jumps.csv)");
                        }
                        else return false; // some other topic — not ours to answer
                        break;
                    }
                    default:
                        return false; // not a blackbox command
                }
                // Every handled branch ends here, so usage replies and refusals also count as
                // consumed.
                return true;
            }
            catch (Exception ex)
            {
                // Exceptions still return true: the failed line is swallowed, a short notice
                // replaces it, and the detail goes to the log.
                Plugin.Logger!.LogError($"[CommandRouter.Route] {ex}");
                ChatUtil.Send("Command failed — see BepInEx log.");
                return true;
            }
        }
    }
}
