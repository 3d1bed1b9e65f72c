// Stand-in for FishNet, the game's networking library: a small working replacement over loopback
// TCP with only the members that the plug-in and the example call. A frame is its length, the
// broadcast's type name and the fields its GenericWriter wrote; what arrives is handled on the
// main thread when the program calls InstanceFinder.Pump, as Unity's frame loop would.
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using FishNet.Broadcast;
using FishNet.Connection;
using FishNet.Managing.Client;
using FishNet.Managing.Logging;
using FishNet.Managing.Server;
using FishNet.Serializing;
using FishNet.Transporting;

namespace FishNet
{
    public static class InstanceFinder
    {
        private static readonly ConcurrentQueue<Action> Received = new();

        /// <summary>
        /// These are fixed static instances here, whereas FishNet takes them from the active
        /// NetworkManager.
        /// </summary>
        public static ClientManager ClientManager { get; } = new();
        public static ServerManager ServerManager { get; } = new();

        /// <summary>Handles what the network received, on the calling thread.</summary>
        public static void Pump() { while (Received.TryDequeue(out var action)) action(); }

        internal static void Post(Action action) => Received.Enqueue(action);
    }
}

namespace FishNet.Broadcast
{
    public interface IBroadcast { }
}

namespace FishNet.Transporting
{
    public enum Channel : byte { Reliable, Unreliable }
    public enum LocalConnectionState : byte { Stopped, Starting, Started, Stopping }
    public enum RemoteConnectionState : byte { Stopped, Started }

    public readonly struct ClientConnectionStateArgs(LocalConnectionState connectionState)
    {
        public LocalConnectionState ConnectionState { get; } = connectionState;
    }

    public readonly struct RemoteConnectionStateArgs(RemoteConnectionState connectionState)
    {
        public RemoteConnectionState ConnectionState { get; } = connectionState;
    }
}

namespace FishNet.Managing.Logging
{
    public enum LoggingType : byte { Off, Error, Warning, Common }
}

namespace FishNet.Serializing
{
    public class Writer() : BinaryWriter(new MemoryStream())
    {
        public void WriteString(string value) => Write(value);
        public void WriteInt32(int value) => Write(value);
        public void WriteBoolean(bool value) => Write(value);
        public void WriteUInt8Unpacked(byte value) => Write(value);
        internal byte[] ToArray() { Flush(); return ((MemoryStream)BaseStream).ToArray(); }
    }

    public class Reader(byte[] data) : BinaryReader(new MemoryStream(data))
    {
        public string ReadStringAllocated() => ReadString();
        /// <summary>One byte from the wire, widened as its callers take it.</summary>
        public int ReadUInt8Unpacked() => ReadByte();
    }

    public static class GenericWriter<T>
    {
        internal static Action<Writer, T>? Write;
        public static void SetWrite(Action<Writer, T> write) => Write = write;
    }

    public static class GenericReader<T>
    {
        internal static Func<Reader, T>? Read;
        public static void SetRead(Func<Reader, T> read) => Read = read;
    }
}

namespace FishNet.Connection
{
    public class NetworkConnection
    {
        private readonly TcpClient _socket;
        private readonly NetworkStream _stream;

        internal NetworkConnection(TcpClient socket, int clientId, bool isLocalClient)
        {
            _socket = socket; _stream = socket.GetStream(); ClientId = clientId; IsLocalClient = isLocalClient;
        }

        public int ClientId { get; }
        public bool IsLocalClient { get; }
        /// <summary>With no authenticator, a connection is authenticated once connected.</summary>
        public bool IsAuthenticated { get; private set; } = true;
        internal EndPoint? LocalEndPoint => _socket.Client.LocalEndPoint;

        public void Kick(KickReason kickReason, LoggingType loggingType, string log)
        {
            Console.WriteLine($"[FishNet:{loggingType}] Kicked client {ClientId} ({kickReason}): {log}");
            Close();
        }

        internal void Send<T>(T message)
        {
            using var body = new Writer();
            body.WriteString(typeof(T).FullName!);
            GenericWriter<T>.Write!(body, message);
            var frame = body.ToArray();
            // A connection that has closed drops what is sent to it.
            try { lock (_stream) { _stream.Write(BitConverter.GetBytes(frame.Length)); _stream.Write(frame); } }
            catch (Exception e) when (e is IOException or ObjectDisposedException) { }
        }

        /// <summary>Reads frames on a thread of its own and posts each, then the close, to the main thread.</summary>
        internal void Listen(Action<string, byte[]> received, Action closed)
        {
            new Thread(() =>
            {
                try
                {
                    var input = new BinaryReader(_stream);
                    while (true)
                    {
                        var frame = new Reader(input.ReadBytes(input.ReadInt32()));
                        string type = frame.ReadStringAllocated();
                        byte[] body = frame.ReadBytes((int)(frame.BaseStream.Length - frame.BaseStream.Position));
                        InstanceFinder.Post(() => received(type, body));
                    }
                }
                catch (Exception e) when (e is IOException or ObjectDisposedException) { }
                InstanceFinder.Post(closed);
            }) { IsBackground = true }.Start();
        }

        internal void Close() { IsAuthenticated = false; _socket.Close(); }
    }
}

namespace FishNet.Managing.Client
{
    public class ClientManager : UnityEngine.MonoBehaviour
    {
        private readonly Dictionary<string, Action<byte[]>> _handlers = new();

        /// <summary>This machine's connection to a server, while it has one.</summary>
        public NetworkConnection? Connection { get; private set; }
        public event Action<ClientConnectionStateArgs>? OnClientConnectionState;

        public void RegisterBroadcast<T>(Action<T, Channel> handler) where T : struct, IBroadcast
        {
            _handlers.TryGetValue(typeof(T).FullName!, out var existing);
            // Handlers always get Channel.Reliable here, since every frame travels over the one
            // TCP stream.
            _handlers[typeof(T).FullName!] = existing + (body => handler(GenericReader<T>.Read!(new Reader(body)), Channel.Reliable));
        }

        /// <summary>
        /// With no connection the message is dropped without a word, where FishNet warns that the
        /// client is not active.
        /// </summary>
        public void Broadcast<T>(T message) where T : struct, IBroadcast => Connection?.Send(message);

        /// <summary>
        /// Connects synchronously, so the state is Started on return, and a failed connect rethrows
        /// after reporting Stopped. FishNet's start only begins the transport and reports the
        /// outcome later through OnClientConnectionState.
        /// </summary>
        public bool StartConnection(string address, ushort port)
        {
            SetState(LocalConnectionState.Starting);
            var socket = new TcpClient();
            try { socket.Connect(address, port); }
            catch { SetState(LocalConnectionState.Stopped); throw; }
            var connection = Connection = new NetworkConnection(socket, -1, isLocalClient: true);
            SetState(LocalConnectionState.Started);
            connection.Listen((type, body) => { if (_handlers.TryGetValue(type, out var handle)) handle(body); },
                () => { if (Connection == connection) StopConnection(); });
            return true;
        }

        public bool StopConnection()
        {
            if (Connection == null) return false;
            SetState(LocalConnectionState.Stopping);
            Connection.Close();
            Connection = null;
            SetState(LocalConnectionState.Stopped);
            return true;
        }

        private void SetState(LocalConnectionState state) => OnClientConnectionState?.Invoke(new ClientConnectionStateArgs(state));
    }
}

namespace FishNet.Managing.Server
{
    public enum KickReason : short { Unset, UnexpectedProblem }

    public class ServerManager : UnityEngine.MonoBehaviour
    {
        private readonly Dictionary<string, Action<NetworkConnection, byte[]>> _handlers = new();
        private TcpListener? _listener;
        private int _nextClientId;

        public Dictionary<int, NetworkConnection> Clients { get; } = new();
        public bool Started => _listener != null;
        public event Action<NetworkConnection, RemoteConnectionStateArgs>? OnRemoteConnectionState;

        public void RegisterBroadcast<T>(Action<NetworkConnection, T, Channel> handler, bool requireAuthentication = true) where T : struct, IBroadcast
        {
            _handlers.TryGetValue(typeof(T).FullName!, out var existing);
            _handlers[typeof(T).FullName!] = existing + ((connection, body) =>
            {
                if (!requireAuthentication || connection.IsAuthenticated) handler(connection, GenericReader<T>.Read!(new Reader(body)), Channel.Reliable);
            });
        }

        public void Broadcast<T>(NetworkConnection connection, T message) where T : struct, IBroadcast => connection.Send(message);

        public bool StartConnection(ushort port)
        {
            // Listens on loopback only, where FishNet's transport binds the address it is
            // configured with.
            var listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            _listener = listener;
            new Thread(() =>
            {
                try { while (true) { var socket = listener.AcceptTcpClient(); InstanceFinder.Post(() => Accept(socket)); } }
                catch (Exception e) when (e is SocketException or ObjectDisposedException) { }
            }) { IsBackground = true }.Start();
            return true;
        }

        /// <summary>
        /// sendDisconnectMessage is ignored here. Clients are only closed, and each leaves Clients
        /// when its reader thread posts the close and a later Pump runs it.
        /// </summary>
        public bool StopConnection(bool sendDisconnectMessage)
        {
            _listener?.Stop();
            _listener = null;
            foreach (var connection in Clients.Values) connection.Close();
            return true;
        }

        private void Accept(TcpClient socket)
        {
            // This machine's own client is the one whose end of the socket this is.
            bool local = Equals(socket.Client.RemoteEndPoint, InstanceFinder.ClientManager.Connection?.LocalEndPoint);
            var connection = new NetworkConnection(socket, _nextClientId++, local);
            Clients[connection.ClientId] = connection;
            OnRemoteConnectionState?.Invoke(connection, new RemoteConnectionStateArgs(RemoteConnectionState.Started));
            connection.Listen((type, body) => { if (_handlers.TryGetValue(type, out var handle)) handle(connection, body); }, () =>
            {
                if (Clients.Remove(connection.ClientId)) OnRemoteConnectionState?.Invoke(connection, new RemoteConnectionStateArgs(RemoteConnectionState.Stopped));
            });
        }
    }
}

namespace FishNet.Object
{
    public abstract class NetworkBehaviour : UnityEngine.MonoBehaviour
    {
        public NetworkConnection Owner { get; protected set; } = null!;
        /// <summary>
        /// True whenever the server manager is listening, for every object alike, whereas in
        /// FishNet it tells whether this object has been initialized on the server.
        /// </summary>
        public bool IsServerInitialized => InstanceFinder.ServerManager.Started;
        public virtual void OnStartClient() { }
        public virtual void OnStopClient() { }
    }
}
