// Stand-in for Unity's UNet (UnityEngine.Networking) and Addressables (UnityEngine.AddressableAssets): messages are
// serialized for real; the local player's connection hands them to the local client, a remote one keeps them.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace UnityEngine.Networking
{
    public struct NetworkInstanceId
    {
        public NetworkInstanceId(uint value) { Value = value; }
        public uint Value { get; }
    }

    public sealed class NetworkIdentity : MonoBehaviour
    {
        static uint lastId;
        internal static readonly Dictionary<uint, NetworkIdentity> spawned = new Dictionary<uint, NetworkIdentity>();
        public NetworkInstanceId netId { get; private set; }

        /// <summary>
        /// Ids are handed out as each object wakes, counting from one. In UNet an object has no
        /// network id until the server spawns it.
        /// </summary>
        void Awake()
        {
            netId = new NetworkInstanceId(++lastId);
            spawned[netId.Value] = this;
        }
    }

    public static class NetworkServer
    {
        public static bool active;

        public static GameObject FindLocalObject(NetworkInstanceId id)
            => NetworkIdentity.spawned.TryGetValue(id.Value, out NetworkIdentity identity) && identity ? identity.gameObject : null;
    }

    public class NetworkWriter
    {
        readonly MemoryStream stream = new MemoryStream();

        public void Write(byte value) => stream.WriteByte(value);

        public void Write(string value)
        {
            byte[] bytes = Encoding.UTF8.GetBytes(value ?? string.Empty);
            WriteBytesAndSize(bytes, bytes.Length);
        }

        // Seven bits a byte, low bits first; the high bit says another byte follows.
        public void WritePackedUInt32(uint value)
        {
            // UNet's own packed format groups values by range in the first byte instead, so these
            // bytes do not match what a real UNet peer writes or reads.
            do
            {
                byte b = (byte)(value & 0x7F);
                value >>= 7;
                stream.WriteByte(value != 0 ? (byte)(b | 0x80) : b);
            } while (value != 0);
        }

        public void WriteBytesAndSize(byte[] buffer, int count)
        {
            WritePackedUInt32((uint)count);
            stream.Write(buffer, 0, count);
        }

        public byte[] ToArray() => stream.ToArray();
    }

    public class NetworkReader
    {
        readonly byte[] data;
        int position;

        public NetworkReader(byte[] data) { this.data = data; }

        public byte ReadByte()
        {
            if (position >= data.Length) throw new EndOfStreamException("ReadByte out of range");
            return data[position++];
        }

        public uint ReadPackedUInt32()
        {
            uint value = 0;
            for (int shift = 0; ; shift += 7)
            {
                byte b = ReadByte();
                value |= (uint)(b & 0x7F) << shift;
                if ((b & 0x80) == 0) return value;
            }
        }

        public byte[] ReadBytesAndSize()
        {
            int count = (int)ReadPackedUInt32();
            if (position + count > data.Length) throw new EndOfStreamException("ReadBytesAndSize out of range");
            byte[] bytes = new byte[count];
            Array.Copy(data, position, bytes, 0, count);
            position += count;
            return bytes;
        }

        public string ReadString() => Encoding.UTF8.GetString(ReadBytesAndSize());
    }

    public abstract class MessageBase
    {
        public virtual void Serialize(NetworkWriter writer) { }
        public virtual void Deserialize(NetworkReader reader) { }
    }

    public class NetworkMessage
    {
        public NetworkReader reader;

        public T ReadMessage<T>() where T : MessageBase, new()
        {
            var message = new T();
            message.Deserialize(reader);
            return message;
        }
    }

    public delegate void NetworkMessageDelegate(NetworkMessage netMsg);

    public class NetworkClient
    {
        readonly Dictionary<short, NetworkMessageDelegate> handlers = new Dictionary<short, NetworkMessageDelegate>();
        public void RegisterHandler(short msgType, NetworkMessageDelegate handler) => handlers[msgType] = handler;

        internal void Receive(short msgType, byte[] bytes)
        {
            if (handlers.TryGetValue(msgType, out NetworkMessageDelegate handler))
                handler(new NetworkMessage { reader = new NetworkReader(bytes) });
        }
    }

    // A connection from the host to one player. The local player's hands each message to the local client;
    // a remote player's keeps what was sent, since that player is not in this process.
    public class NetworkConnection
    {
        public readonly NetworkClient localClient;
        public readonly List<(short msgType, byte[] bytes)> sent = new List<(short, byte[])>();

        public NetworkConnection(NetworkClient localClient = null) { this.localClient = localClient; }

        public bool Send(short msgType, MessageBase message)
        {
            var writer = new NetworkWriter();
            message.Serialize(writer);
            byte[] bytes = writer.ToArray();
            if (localClient != null) localClient.Receive(msgType, bytes);
            else sent.Add((msgType, bytes));
            // This always returns true. UNet's Send returns false when the message cannot be sent.
            return true;
        }
    }
}

namespace UnityEngine.ResourceManagement.AsyncOperations
{
    public sealed class AsyncOperationHandle<T>
    {
        public T Result { get; internal set; }

        // The game's assets are registered before anyone asks, so each load is complete at once.
        public event Action<AsyncOperationHandle<T>> Completed
        {
            add => value(this);
            remove { }
        }

        public T WaitForCompletion() => Result;
    }
}

namespace UnityEngine.AddressableAssets
{
    using UnityEngine.ResourceManagement.AsyncOperations;

    public static class Addressables
    {
        public static readonly Dictionary<string, Object> assets = new Dictionary<string, Object>();

        /// <summary>
        /// A key that is not a registered string gives a handle whose Result is null. Addressables
        /// would instead fail the operation with an invalid-key error.
        /// </summary>
        public static AsyncOperationHandle<T> LoadAssetAsync<T>(object key) where T : Object
            => new AsyncOperationHandle<T> { Result = assets.TryGetValue(key as string ?? string.Empty, out Object asset) ? asset as T : null };
    }
}
