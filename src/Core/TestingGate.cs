using System;
using System.Collections.Generic;
using System.Linq;
using Unity.Collections;
using Unity.Netcode;

namespace SimpleBlackBox.Core
{
    /// <summary>
    /// The mod's commands and HP counter are off while someone without SimpleBlackBox is in the
    /// lobby. The host records the clients that announced the plug-in and sends that list to every
    /// client, so each machine can tell whether all the other players have it.
    /// </summary>
    internal static class TestingGate
    {
        private const string Guid = "local.simpleblackbox";
        private static readonly HashSet<ulong> Recorded = new HashSet<ulong>();

        /// <summary>True when every other player-controlled slot belongs to a recorded client, so
        /// alone, or with no lobby at all, it is true.</summary>
        internal static bool Unlocked
        {
            get
            {
                var players = StartOfRound.Instance?.allPlayerScripts;
                if (players == null) return true;
                var me = GameNetworkManager.Instance?.localPlayerController;
                return players.All(p => p == null || !p.isPlayerControlled || p == me || Recorded.Contains(p.actualClientId));
            }
        }

        internal static void Reset() => Recorded.Clear();

        internal static void Register()
        {
            try
            {
                var net = NetworkManager.Singleton;
                if (net == null || !net.IsListening) return;
                net.CustomMessagingManager.RegisterNamedMessageHandler(SuiteAnnounce.Message, OnMessage);
            }
            catch (Exception ex)
            {
                Plugin.Logger.LogError($"[TestingGate.Register] {ex}");
            }
        }

        private static void OnMessage(ulong senderClientId, FastBufferReader payload)
        {
            try
            {
                var net = NetworkManager.Singleton;
                if (net.IsServer)
                {
                    // The host's own list comes back to it too; only a client's GUID counts.
                    if (senderClientId == net.LocalClientId) return;
                    payload.ReadValueSafe(out string guid);
                    Record(senderClientId, guid);
                }
                else
                {
                    // A client takes the host's list as what it knows.
                    payload.ReadValueSafe(out ulong[] ids);
                    Recorded.Clear();
                    Recorded.UnionWith(ids);
                }
            }
            catch (Exception ex)
            {
                Plugin.Logger.LogError($"[TestingGate.OnMessage] {ex}");
            }
        }

        /// <summary>Host side: remembers a client that runs this plug-in and sends every client the new list.</summary>
        internal static void Record(ulong clientId, string guid)
        {
            if (guid != Guid) return;
            Recorded.Add(clientId);
            ulong[] ids = Recorded.ToArray();
            using var writer = new FastBufferWriter(sizeof(int) + sizeof(ulong) * ids.Length, Allocator.Temp);
            writer.WriteValueSafe(ids);
            NetworkManager.Singleton.CustomMessagingManager.SendNamedMessageToAll(SuiteAnnounce.Message, writer);
        }
    }
}
