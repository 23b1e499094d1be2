using System;
using System.Collections.Generic;

namespace SimpleBlackBox
{
    /// <summary>
    /// The single output path for every reply. It either writes to local chat, broadcasts to the
    /// lobby, or collects lines for the terminal screen.
    /// </summary>
    internal static class ChatUtil
    {
        /// <summary>When set (by Patches/TerminalCommandPatch.cs while it runs a
        /// command typed on the terminal screen), non-broadcast replies are
        /// collected here instead of being written to chat. Null means the chat
        /// path: replies go to chat as usual.</summary>
        internal static List<string>? Capture;

        /// <summary>broadcast=true sends to the whole lobby via HUDManager's ServerRpc.
        /// broadcast=false (default) writes to local chat only.</summary>
        internal static void Send(string message, bool broadcast = false)
        {
            try
            {
                // Capture mode: the reply is collected for the terminal screen.
                if (Capture != null && !broadcast)
                {
                    Capture.Add(message.Replace("🛡 ", ""));
                    return;
                }

                var hud = HUDManager.Instance;
                // With no HUD there is nowhere to show the reply, so the message is dropped
                // without an error.
                if (hud == null) return;
                var text = "<color=#ff9466>BlackBox</color>: <color=#e8e86a>" + message + "</color>";
                if (broadcast) hud.AddTextMessageServerRpc(text);
                else hud.AddChatMessage(text, "", -1, false);
            }
            catch (Exception ex)
            {
                // Errors are logged and swallowed so callers inside Harmony patches never see an
                // exception from chat output.
                Plugin.Logger!.LogError($"[ChatUtil.Send] {ex}");
            }
        }
    }
}
