// Stand-in for Unity Netcode for GameObjects (Unity.Netcode): the session flags of each machine's
// NetworkManager, object ownership, and named messages carried between the NetworkManagers that
// live in this process, each one a machine of the lobby. No transport.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Unity.Collections;
using UnityEngine;

namespace Unity.Collections
{
    public enum Allocator { Temp }
}

namespace Unity.Netcode
{
    public enum NetworkDelivery { ReliableSequenced }

    public class NetworkManager : MonoBehaviour
    {
        public const ulong ServerClientId = 0;

        /// <summary>The first NetworkManager made is this machine's.</summary>
        public static NetworkManager Singleton { get; private set; }

        public bool IsListening { get; set; }
        public bool IsHost { get; set; }
        public bool IsServer { get; set; }
        public ulong LocalClientId { get; set; }
        public CustomMessagingManager CustomMessagingManager { get; private set; }

        private void Awake()
        {
            CustomMessagingManager = new CustomMessagingManager(this);
            if (Singleton == null) Singleton = this;
        }
    }

    public class NetworkObject : MonoBehaviour
    {
        private ulong _owner;
        public bool IsOwnedByServer => _owner == NetworkManager.ServerClientId;
        public void ChangeOwnership(ulong newOwnerClientId) => _owner = newOwnerClientId;
    }

    public class CustomMessagingManager
    {
        public delegate void HandleNamedMessageDelegate(ulong senderClientId, FastBufferReader messagePayload);

        private readonly NetworkManager _owner;
        private readonly Dictionary<string, HandleNamedMessageDelegate> _handlers = new Dictionary<string, HandleNamedMessageDelegate>();

        internal CustomMessagingManager(NetworkManager owner) => _owner = owner;

        public void RegisterNamedMessageHandler(string name, HandleNamedMessageDelegate callback) => _handlers[name] = callback;

        public void SendNamedMessage(string messageName, ulong clientId, FastBufferWriter messageStream,
            NetworkDelivery networkDelivery = NetworkDelivery.ReliableSequenced)
        {
            // Delivery happens at once and in-process, so the receiver's handler runs inside this
            // call, and the delivery argument is ignored; Netcode delivers over its transport on a
            // later network tick.
            foreach (var peer in UnityEngine.Object.FindObjectsByType<NetworkManager>(FindObjectsSortMode.None).Where(p => p.IsListening && p.LocalClientId == clientId))
                peer.CustomMessagingManager.Receive(messageName, _owner.LocalClientId, messageStream);
        }

        /// <summary>Every machine of the lobby gets it, the sending host's own client too.</summary>
        public void SendNamedMessageToAll(string messageName, FastBufferWriter messageStream,
            NetworkDelivery networkDelivery = NetworkDelivery.ReliableSequenced)
        {
            foreach (var peer in UnityEngine.Object.FindObjectsByType<NetworkManager>(FindObjectsSortMode.None).Where(p => p.IsListening))
                peer.CustomMessagingManager.Receive(messageName, _owner.LocalClientId, messageStream);
        }

        private void Receive(string name, ulong sender, FastBufferWriter payload)
        {
            if (_handlers.TryGetValue(name, out var handler)) handler(sender, new FastBufferReader(payload.Bytes.ToArray()));
        }
    }

    public struct FastBufferWriter : IDisposable
    {
        internal readonly MemoryStream Bytes;
        private readonly BinaryWriter _writer;

        /// <summary>
        /// Here size and maxSize only seed a stream that grows without limit. In Netcode, a write
        /// past maxSize makes WriteValueSafe throw, and maxSize equals size when it is -1.
        /// </summary>
        public FastBufferWriter(int size, Allocator allocator, int maxSize = -1)
        {
            Bytes = new MemoryStream(Math.Max(size, 0));
            _writer = new BinaryWriter(Bytes);
        }

        public void WriteValueSafe(string s) => _writer.Write(s);
        public void WriteValueSafe(bool value) => _writer.Write(value);

        public void WriteValueSafe(ulong[] values)
        {
            _writer.Write(values.Length);
            foreach (var v in values) _writer.Write(v);
        }

        public void Dispose() { }
    }

    public struct FastBufferReader
    {
        private readonly BinaryReader _reader;

        internal FastBufferReader(byte[] bytes) => _reader = new BinaryReader(new MemoryStream(bytes));

        public void ReadValueSafe(out string s) => s = _reader.ReadString();
        public void ReadValueSafe(out bool value) => value = _reader.ReadBoolean();

        public void ReadValueSafe(out ulong[] values)
        {
            values = new ulong[_reader.ReadInt32()];
            for (var i = 0; i < values.Length; i++) values[i] = _reader.ReadUInt64();
        }
    }
}
