using System;
using Unity.Collections;
using Unity.Netcode;

namespace SimpleBlackBox.Core
{
    /// <summary>
    /// Tells the lobby which plug-in this machine runs, so the host's TestingGate can count it. It
    /// writes nothing in chat: the plug-in stays silent until asked.
    /// </summary>
    internal static class SuiteAnnounce
    {
        /// <summary>
        /// One named message for the whole handshake: a client sends its plug-in GUID (a string)
        /// to the host, and the host answers every client with the ids that announced (a ulong[]).
        /// </summary>
        internal const string Message = "SimpleSuite.Announce";

        internal static void MaybeAnnounce(string guid)
        {
            try
            {
                var net = NetworkManager.Singleton;
                // Without a session there is no lobby to tell.
                if (net == null || !net.IsListening) return;
                // The host counts itself; only a client has to send.
                if (net.IsServer)
                {
                    TestingGate.Record(net.LocalClientId, guid);
                    return;
                }
                using var writer = new FastBufferWriter(256, Allocator.Temp);
                writer.WriteValueSafe(guid);
                net.CustomMessagingManager.SendNamedMessage(Message, NetworkManager.ServerClientId, writer);
            }
            catch (Exception ex)
            {
                Plugin.Logger.LogError($"[SuiteAnnounce.MaybeAnnounce] {ex}");
            }
        }
    }
}
