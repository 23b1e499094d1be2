using System;
using Unity.Netcode;

namespace SimpleBlackBox.Core
{
    /// <summary>
    /// Tournament mode: mod commands, test shields and the HP counter are off until the run ends.
    /// Nothing in this plug-in sends the message; the host's tournament tooling does.
    /// </summary>
    internal static class TournamentGate
    {
        /// <summary>Its payload is one bool: true when a run starts, false when it ends.</summary>
        internal const string Message = "SimpleSuite.Tournament";

        internal static bool Active { get; private set; }

        internal static void Register()
        {
            try
            {
                var net = NetworkManager.Singleton;
                if (net == null || !net.IsListening) return;
                net.CustomMessagingManager.RegisterNamedMessageHandler(Message, OnMessage);
            }
            catch (Exception ex)
            {
                Plugin.Logger.LogError($"[TournamentGate.Register] {ex}");
            }
        }

        private static void OnMessage(ulong senderClientId, FastBufferReader payload)
        {
            try
            {
                // Only the host runs the tournament.
                if (senderClientId != NetworkManager.ServerClientId) return;
                payload.ReadValueSafe(out bool on);
                Active = on;
            }
            catch (Exception ex)
            {
                Plugin.Logger.LogError($"[TournamentGate.OnMessage] {ex}");
            }
        }
    }
}
