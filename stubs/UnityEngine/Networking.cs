// Stand-in for Unity's networking (in-process): only what the plug-in and the start reach.
using System;
using System.Collections.Generic;
using System.IO;

namespace UnityEngine.Networking
{
    public delegate void NetworkMessageDelegate(NetworkMessage netMsg);

    public static partial class NetworkServer
    {
        internal static readonly Dictionary<short, NetworkMessageDelegate> Handlers = new Dictionary<short, NetworkMessageDelegate>();
        internal static NetworkClient localClient;

        // Every client connected to the server, the host's own first.
        internal static readonly List<NetworkClient> Clients = new List<NetworkClient>();

        // The server runs in the host's peer; code running as another client sees it inactive.
        public static bool active => localClient != null && ClientScene.current == localClient;

        public static void RegisterHandler(short msgType, NetworkMessageDelegate handler)
        {
            Handlers[msgType] = handler;
        }

        /// <summary>
        /// Runs each client's handler at once, inside this call, and returns true even when a
        /// client has no handler for the type. UNET queues bytes on each connection and returns
        /// false when a send fails.
        /// </summary>
        public static bool SendToAll(short msgType, MessageBase msg)
        {
            foreach (NetworkClient client in Clients.ToArray())
            {
                NetworkMessage.Deliver(client, client.handlers, client.connection, msgType, msg);
            }
            return true;
        }

        public static GameObject FindLocalObject(NetworkInstanceId netId)
        {
            return NetworkIdentity.Find(netId);
        }
    }

    public partial class NetworkClient
    {
        internal readonly Dictionary<short, NetworkMessageDelegate> handlers = new Dictionary<short, NetworkMessageDelegate>();

        public NetworkClient()
        {
            connection = new NetworkConnection(this);
        }

        // Each peer is its own process, so its list holds only its own client: a host's, its local one.
        public static List<NetworkClient> allClients => ClientScene.current == null ? new List<NetworkClient>() : new List<NetworkClient> { ClientScene.current };

        public static bool active => ClientScene.current != null;

        public NetworkConnection connection { get; }

        public void RegisterHandler(short msgType, NetworkMessageDelegate handler)
        {
            handlers[msgType] = handler;
        }
    }

    public partial class NetworkConnection
    {
        private readonly NetworkClient _client;

        internal NetworkConnection(NetworkClient client)
        {
            _client = client;
        }

        internal NetworkClient client => _client;

        // The game's own messages from a client (its state changes, its hits), run on the server.
        internal void SendToServer(short msgType, Action onServer)
        {
            NetworkMessage.Trace(msgType, _client, NetworkServer.localClient);
            ClientScene.Run(NetworkServer.localClient, onServer);
        }

        // A client's connection leads to the server, whose handlers run in the host's peer.
        public bool Send(short msgType, MessageBase msg)
        {
            if (NetworkServer.localClient == null || !NetworkServer.Clients.Contains(_client))
            {
                return false;
            }
            // The server's handler has run by the time this returns, unlike UNET, where it runs
            // later when the host reads the message.
            NetworkMessage.Deliver(NetworkServer.localClient, NetworkServer.Handlers, this, msgType, msg);
            return true;
        }
    }

    public static partial class ClientScene
    {
        // The peer whose code is running now (the host's client unless a message or the host runs code as another client).
        internal static NetworkClient current;

        public static NetworkConnection readyConnection => current?.connection;

        public static GameObject FindLocalObject(NetworkInstanceId netId)
        {
            return NetworkIdentity.Find(netId);
        }

        internal static void Run(NetworkClient peer, Action action)
        {
            NetworkClient previous = current;
            current = peer;
            try
            {
                action();
            }
            finally
            {
                current = previous;
            }
        }
    }

    public partial class MessageBase
    {
        public virtual void Serialize(NetworkWriter writer)
        {
        }

        public virtual void Deserialize(NetworkReader reader)
        {
        }
    }

    public partial class NetworkMessage
    {
        public NetworkConnection conn;
        public NetworkReader reader;

        public T ReadMessage<T>() where T : MessageBase, new()
        {
            T msg = new T();
            msg.Deserialize(reader);
            return msg;
        }

        // Writes the message to bytes and reads it back into the handler, run as the receiving peer.
        internal static void Deliver(NetworkClient peer, Dictionary<short, NetworkMessageDelegate> handlers, NetworkConnection conn, short msgType, MessageBase msg)
        {
            Trace(msgType, ClientScene.current, peer);
            // A type with no registered handler is dropped silently here, while UNET logs an error
            // for an unknown message id.
            if (!handlers.TryGetValue(msgType, out NetworkMessageDelegate handler))
            {
                return;
            }
            NetworkWriter writer = new NetworkWriter();
            msg.Serialize(writer);
            NetworkMessage netMsg = new NetworkMessage { conn = conn, reader = new NetworkReader(writer.ToArray()) };
            ClientScene.Run(peer, () => handler(netMsg));
        }

        // Prints a message that passes from one peer to another; the host's server and its own client are one peer.
        internal static void Trace(short msgType, NetworkClient from, NetworkClient to)
        {
            if (from != to)
                Console.WriteLine($"[net] {msgType} {PeerName(from)} -> {PeerName(to)}");
        }

        private static string PeerName(NetworkClient peer) => peer == NetworkServer.localClient ? "host" : "client " + NetworkServer.Clients.IndexOf(peer);
    }

    public partial class NetworkWriter
    {
        private readonly MemoryStream _stream = new MemoryStream();
        private readonly BinaryWriter _writer;

        public NetworkWriter()
        {
            _writer = new BinaryWriter(_stream);
        }

        public byte[] ToArray()
        {
            _writer.Flush();
            return _stream.ToArray();
        }

        public void WritePackedUInt32(uint value)
        {
            // This uses BinaryWriter's 7-bit format rather than UNET's own packing, so the bytes
            // differ from UNET's, though a write and read back within this code give the same
            // value.
            _writer.Write7BitEncodedInt((int)value);
        }

        public void Write(NetworkInstanceId value)
        {
            WritePackedUInt32(value.Value);
        }

        public void Write(string value)
        {
            _writer.Write(value ?? string.Empty);
        }

        public void Write(float value)
        {
            _writer.Write(value);
        }

        public void Write(bool value)
        {
            _writer.Write(value);
        }

        public void Write(Vector3 value)
        {
            _writer.Write(value.x);
            _writer.Write(value.y);
            _writer.Write(value.z);
        }

        public void Write(Color32 value)
        {
            _writer.Write(value.r);
            _writer.Write(value.g);
            _writer.Write(value.b);
            _writer.Write(value.a);
        }
    }

    public partial class NetworkReader
    {
        private readonly BinaryReader _reader;

        public NetworkReader(byte[] buffer)
        {
            _reader = new BinaryReader(new MemoryStream(buffer));
        }

        public uint ReadPackedUInt32()
        {
            return (uint)_reader.Read7BitEncodedInt();
        }

        public NetworkInstanceId ReadNetworkId()
        {
            return new NetworkInstanceId(ReadPackedUInt32());
        }

        public string ReadString()
        {
            return _reader.ReadString();
        }

        public float ReadSingle()
        {
            return _reader.ReadSingle();
        }

        public bool ReadBoolean()
        {
            return _reader.ReadBoolean();
        }

        public Vector3 ReadVector3()
        {
            return new Vector3(_reader.ReadSingle(), _reader.ReadSingle(), _reader.ReadSingle());
        }

        public Color32 ReadColor32()
        {
            return new Color32(_reader.ReadByte(), _reader.ReadByte(), _reader.ReadByte(), _reader.ReadByte());
        }
    }

    public partial struct NetworkInstanceId
    {
        public NetworkInstanceId(uint value)
        {
            Value = value;
        }

        public uint Value { get; }

        /// <summary>
        /// Invalid is id 0 here, the same as a default id, while in UNET it is uint.MaxValue and 0
        /// is a separate zero id.
        /// </summary>
        public static NetworkInstanceId Invalid => default;

        public override bool Equals(object obj) => obj is NetworkInstanceId other && other.Value == Value;

        public override int GetHashCode() => (int)Value;

        public static bool operator ==(NetworkInstanceId a, NetworkInstanceId b) => a.Value == b.Value;

        public static bool operator !=(NetworkInstanceId a, NetworkInstanceId b) => a.Value != b.Value;
    }

    public partial class NetworkIdentity : UnityEngine.Behaviour
    {
        private static readonly Dictionary<uint, NetworkIdentity> Spawned = new Dictionary<uint, NetworkIdentity>();
        private static uint _lastId;

        private NetworkHash128 m_AssetId;

        private NetworkInstanceId _netId;

        // Given from a counter when first asked for, and again for a copy that still carries its original's id.
        public NetworkInstanceId netId
        {
            get
            {
                if (!Spawned.TryGetValue(_netId.Value, out NetworkIdentity owner) || !ReferenceEquals(owner, this))
                {
                    _netId = new NetworkInstanceId(++_lastId);
                    Spawned[_netId.Value] = this;
                }
                return _netId;
            }
        }


        // The client owning this object (a player's body), or null for objects the server owns.
        public NetworkConnection clientAuthorityOwner { get; set; }

        public bool isLocalPlayer => clientAuthorityOwner != null && clientAuthorityOwner == ClientScene.readyConnection;

        public bool hasAuthority => clientAuthorityOwner == null ? NetworkServer.active : isLocalPlayer;

        internal static GameObject Find(NetworkInstanceId netId)
        {
            return Spawned.TryGetValue(netId.Value, out NetworkIdentity identity) && identity != null ? identity.gameObject : null;
        }
    }

    public partial class NetworkBehaviour : UnityEngine.MonoBehaviour
    {
        public bool hasAuthority => GetComponent<NetworkIdentity>()?.hasAuthority ?? NetworkServer.active;

        public bool isLocalPlayer => GetComponent<NetworkIdentity>()?.isLocalPlayer ?? false;
    }

    public partial struct NetworkHash128
    {
        private ulong _high;
        private ulong _low;

        public static NetworkHash128 Parse(string text)
        {
            string hex = text.PadLeft(32, '0');
            return new NetworkHash128
            {
                _high = Convert.ToUInt64(hex.Substring(0, 16), 16),
                _low = Convert.ToUInt64(hex.Substring(16, 16), 16)
            };
        }
    }
}
