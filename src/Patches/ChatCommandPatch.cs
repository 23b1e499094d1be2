using System;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using SimpleBlackBox.Features;

namespace SimpleBlackBox.Patches
{
    /// <summary>Intercepts "/bb ..." sent from THIS client's own chat.
    /// Messages whose sender is not the local player pass through untouched;
    /// recognized commands from the local player are consumed.</summary>
    [HarmonyPatch(typeof(HUDManager), nameof(HUDManager.AddTextToChatOnServer))]
    internal static class ChatCommandPatch
    {
        [HarmonyPrefix]
        private static bool Prefix(string chatMessage, int playerId)
        {
            try
            {
                if (string.IsNullOrEmpty(chatMessage)) return true;
                if (!chatMessage.StartsWith(ModConfig.CommandPrefix.Value)) return true;
                // Commands typed by other players are left alone, so no one's command runs on
                // another machine.
                if (!CommandRouter.IsSenderTheLocalPlayer(playerId)) return true; // someone else's — let it through
                // Only the prefix is stripped. With prefix "/", "/bb report" becomes "bb report".
                string payload = chatMessage.Substring(ModConfig.CommandPrefix.Value.Length).Trim();

                bool handled = CommandRouter.Route(payload);
                return !handled; // swallow only recognized commands
            }
            catch (Exception ex)
            {
                Plugin.Logger!.LogError($"[ChatCommandPatch] {ex}");
                // On error the original method still runs, so the chat message is never lost.
                return true;
            }
        }
    }
}
