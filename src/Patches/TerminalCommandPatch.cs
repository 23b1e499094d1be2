using System;
using System.Collections.Generic;
using System.Text;
using HarmonyLib;
using SimpleBlackBox.Core;
using UnityEngine;

namespace SimpleBlackBox.Patches
{
    /// <summary>Running commands from the TERMINAL SCREEN.
    /// Two positions, one command set:
    /// • at the root, "bb ..." / "blackbox ..." runs the rest;
    /// • while our own result node is showing, a bare subcommand is ours too.
    /// Anything else stays the game's. Replies are captured and shown on
    /// our own node instead of going to chat.</summary>
    [HarmonyPatch(typeof(Terminal), nameof(Terminal.ParsePlayerSentence))]
    internal static class TerminalCommandPatch
    {
        /// <summary>
        /// Created once and reused. Its identity is how a later sentence detects that our screen is
        /// still showing.
        /// </summary>
        private static TerminalNode? _node;

        /// <summary>
        /// Bare words are accepted only while our node is showing. A word outside this set, such as
        /// "moon", goes to the game even there.
        /// </summary>
        private static readonly HashSet<string> Subcommands = new HashSet<string>
        {
            "seed", "report", "jumps", "wheels", "keyspy", "hp", "feedback", "auto",
            "on", "off", "god", "invuln", "log", "move", "delete", "help"
        };

        [HarmonyPrefix]
        private static bool Prefix(Terminal __instance, ref TerminalNode __result)
        {
            try
            {
                string screen = __instance.screenText.text;
                // The sentence is the last textAdded characters of the screen. The clamp keeps
                // Substring in range: a 200-character screen with textAdded 9 yields its last 9
                // characters.
                int added = Mathf.Clamp(__instance.textAdded, 0, screen.Length);
                string sentence = __instance.RemovePunctuation(
                    screen.Substring(screen.Length - added)).Trim().ToLowerInvariant();
                if (sentence.Length == 0) return true;

                bool ours = _node != null && __instance.currentNode == _node;
                string[] words = sentence.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                string canonical;
                // "bb" alone leaves an empty canonical line, which shows the menu.
                if (words[0] == "bb" || words[0] == "blackbox")
                    canonical = string.Join(" ", words, 1, words.Length - 1);
                else if (ours && Subcommands.Contains(words[0]))
                    canonical = sentence;
                else
                    return true; // the game's own command — untouched

                // Tournament mode leaves the terminal entirely to the game.
                if (TournamentGate.Active) return true;

                string reply;
                if (!TestingGate.Unlocked)
                    reply = "SimpleBlackBox is a testing tool: its commands are off while someone without SimpleBlackBox is in the lobby. They work again when you're alone, or when everyone has SimpleBlackBox.";
                else if (canonical.Length == 0 || canonical == "help")
                    reply = Menu();
                else
                    reply = Run(canonical);

                if (_node == null)
                {
                    _node = ScriptableObject.CreateInstance<TerminalNode>();
                    _node.clearPreviousText = true; // one answer per command
                }
                // The display fields are rewritten on every command, because the same node
                // instance is returned each time.
                _node.maxCharactersToType = 60;
                _node.displayText = "\n\n\nBLACKBOX\n\n" + reply + "\n\n";
                __result = _node;
                return false;
            }
            catch (Exception ex)
            {
                Plugin.Logger!.LogError($"[TerminalCommandPatch] {ex}");
                // Capture is cleared here too, so a failure can't leave later chat replies going
                // into a dead list.
                ChatUtil.Capture = null;
                return true;
            }
        }

        /// <summary>Run one canonical command line with its output captured.
        /// Recall commands go to Route as they are; everything else as "bb &lt;sub&gt;".</summary>
        private static string Run(string canonical)
        {
            string sub = canonical.Split(' ')[0];
            // Recall roots are top-level in Route, not "bb" subcommands, so they are passed as
            // typed. Every other line gets the "bb " prefix.
            string line = sub == "log" || sub == "move" || sub == "delete" ? canonical : "bb " + canonical;
            var captured = new List<string>();
            ChatUtil.Capture = captured;
            try { CommandRouter.Route(line); }
            finally { ChatUtil.Capture = null; }

            if (captured.Count == 0)
                return "Ran: " + line + "\n(Any reply shows in chat.)";
            // " · " separators become line breaks. For example, the one-line status becomes one
            // field per line on the screen.
            return string.Join("\n", captured).Replace(" · ", "\n");
        }

        private static string Menu()
        {
            var menu = new StringBuilder();
            menu.Append("Type these on this screen (no \"bb\" needed):\n\n");
            menu.Append("seed                   current / forced seed\n");
            menu.Append("seed <number>          force the next landings\n");
            menu.Append("seed off               random seeds again\n");
            menu.Append("seed scan <moon> <interior> [count] [from n]\n");
            menu.Append("  e.g. seed scan experimentation mansion 20\n\n");
            menu.Append("moon                   list the moons\n");
            menu.Append("moon <name> [seed]     route there, free\n\n");
            menu.Append("report  jumps  wheels  keyspy\n");
            menu.Append("on|off  auto on|off  feedback on|off  hp on|off\n");
            menu.Append("god on|off  invuln on|off\n");
            menu.Append("log list  log me pos <name>  move me pos <name>");
            return menu.ToString();
        }
    }
}
