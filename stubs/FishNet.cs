// Stand-in for FishNet, the networking library: a NetworkManager with server and client managers; a host is
// server plus local client. Broadcasts go through the GenericWriter/GenericReader delegates, length-prefixed
// over TCP on 127.0.0.1 for a remote client, and their handlers run on the main thread in the frame step.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using FishNet.Broadcast;
using FishNet.Connection;
using FishNet.Managing.Object;
using FishNet.Object;
using FishNet.Serializing;
using FishNet.Transporting;
using UnityEngine;

namespace FishNet {
public static class InstanceFinder {
    public static Managing.NetworkManager NetworkManager => Managing.NetworkManager.Instance;
    public static bool IsServerStarted => NetworkManager != null && NetworkManager.ServerManager.Started;
    public static bool IsClientStarted => NetworkManager != null && NetworkManager.ClientManager.Started;
    public static Managing.Server.ServerManager ServerManager => NetworkManager?.ServerManager;
}
}
namespace FishNet.Broadcast { public interface IBroadcast { } }
namespace FishNet.Transporting {
public enum Channel { Reliable, Unreliable }
public enum RemoteConnectionState { Stopped, Started }
public readonly struct RemoteConnectionStateArgs { public readonly RemoteConnectionState ConnectionState; public RemoteConnectionStateArgs(RemoteConnectionState state) => ConnectionState = state; }
}

namespace FishNet.Serializing {
public sealed class Writer {
    readonly MemoryStream stream = new();
    public void WriteString(string value) { byte[] bytes = value == null ? null : Encoding.UTF8.GetBytes(value); WriteInt32(bytes == null ? -1 : bytes.Length); if (bytes != null) stream.Write(bytes); }
    public void WriteInt32(int value) => stream.Write(BitConverter.GetBytes(value));
    public byte[] GetBuffer() => stream.ToArray();
}
public sealed class Reader {
    readonly byte[] data; int position;
    public Reader(byte[] data) { this.data = data; }
    public int ReadInt32() { int value = BitConverter.ToInt32(data, position); position += 4; return value; }
    public string ReadStringAllocated() { int length = ReadInt32(); if (length < 0) return null; string value = Encoding.UTF8.GetString(data, position, length); position += length; return value; }
}
public static class GenericWriter<T> { internal static Action<Writer, T> Write; public static void SetWrite(Action<Writer, T> write) => Write = write; }
public static class GenericReader<T> { internal static Func<Reader, T> Read; public static void SetRead(Func<Reader, T> read) => Read = read; }
}

namespace FishNet.Connection {
public sealed class NetworkConnection {
    readonly TcpClient socket; readonly object sending = new();
    public int ClientId { get; }
    public bool IsLocalClient { get; }
    internal NetworkConnection(int clientId, bool isLocalClient, TcpClient socket) { ClientId = clientId; IsLocalClient = isLocalClient; this.socket = socket; }
    /// <summary>Frames are [int32 length][type name][payload]; read on a background thread into the inbox.</summary>
    internal void Send(string type, byte[] payload) {
        var frame = new Writer(); frame.WriteString(type); frame.WriteString(Convert.ToBase64String(payload));
        byte[] body = frame.GetBuffer();
        lock (sending) try { var s = socket.GetStream(); s.Write(BitConverter.GetBytes(body.Length)); s.Write(body); } catch (Exception e) when (e is IOException or ObjectDisposedException or InvalidOperationException) { }
    }
    internal void Listen(Action<NetworkConnection, string, byte[]> received) => new Thread(() => {
        try {
            var s = socket.GetStream(); var header = new byte[4];
            while (true) {
                s.ReadExactly(header); var body = new byte[BitConverter.ToInt32(header)]; s.ReadExactly(body);
                var r = new Reader(body); string type = r.ReadStringAllocated(); received(this, type, Convert.FromBase64String(r.ReadStringAllocated()));
            }
        } catch (Exception e) when (e is IOException or ObjectDisposedException or EndOfStreamException or InvalidOperationException) { }
        received(this, "", null); // The connection has ended.
    }) { IsBackground = true }.Start();
    internal void Close() => socket?.Close();
}
}

namespace FishNet.Managing {
public sealed class NetworkManager : MonoBehaviour {
    internal static NetworkManager Instance;
    readonly Dictionary<ushort, object> prefabObjects = new();
    public Server.ServerManager ServerManager { get; } = new();
    public Client.ClientManager ClientManager { get; } = new();
    public T GetPrefabObjects<T>(ushort id, bool createIfMissing) where T : class, new() {
        if (!prefabObjects.TryGetValue(id, out var found) && createIfMissing) prefabObjects[id] = found = new T();
        return found as T;
    }
    /// <summary>Hosting is a server plus a local client; the server listens on 127.0.0.1.</summary>
    public ushort StartHost(ushort port) { ushort bound = ServerManager.StartConnection(port); ClientManager.Local(ServerManager); return bound; }
    void Awake() { Instance = this; ServerManager.manager = this; }
    void Update() { ServerManager.Pump(); ClientManager.Pump(); }
    void OnDestroy() { ServerManager.Stop(); ClientManager.StopConnection(); if (Instance == this) Instance = null; }
}
static class Codec {
    internal static byte[] Encode<T>(T message) { var w = new Serializing.Writer(); Serializing.GenericWriter<T>.Write(w, message); return w.GetBuffer(); }
    internal static T Decode<T>(byte[] data) => Serializing.GenericReader<T>.Read(new Serializing.Reader(data));
}
}

namespace FishNet.Managing.Server {
public sealed class ServerManager {
    internal NetworkManager manager;
    TcpListener listener;
    readonly HashSet<int> ids = new();
    internal NetworkConnection local;
    readonly List<NetworkConnection> clients = new();
    readonly Dictionary<string, List<Delegate>> handlers = new();
    readonly Dictionary<string, Action<NetworkConnection, byte[]>> decoders = new();
    internal readonly ConcurrentQueue<(NetworkConnection from, string type, byte[] payload)> inbox = new();
    public bool Started { get; private set; }
    /// <summary>A remote client has connected or left; the lowest free id is given to the next one, as transports do.</summary>
    public event Action<NetworkConnection, RemoteConnectionStateArgs> OnRemoteConnectionState;
    /// <summary>Connections of clients that are connected, the host's own local client among them.</summary>
    public IReadOnlyList<NetworkConnection> Clients { get { lock (clients) return clients.ToArray(); } }
    public ushort StartConnection(ushort port) {
        listener = new TcpListener(IPAddress.Loopback, port); listener.Start(); Started = true;
        new Thread(() => {
            try { while (true) { var socket = listener.AcceptTcpClient(); socket.NoDelay = true; int id = 1; lock (clients) { while (!ids.Add(id)) id++; } var c = new NetworkConnection(id, false, socket); inbox.Enqueue((c, null, null)); c.Listen((from, type, payload) => inbox.Enqueue((from, type, payload))); } }
            catch (Exception e) when (e is SocketException or ObjectDisposedException or InvalidOperationException) { }
        }) { IsBackground = true }.Start();
        return (ushort)((IPEndPoint)listener.LocalEndpoint).Port;
    }
    internal NetworkConnection AddLocal() { local = new NetworkConnection(0, true, null); lock (clients) clients.Add(local); return local; }
    internal void Stop() { Started = false; listener?.Stop(); lock (clients) { foreach (var c in clients) c.Close(); clients.Clear(); ids.Clear(); } }
    public void RegisterBroadcast<T>(Action<NetworkConnection, T, Channel> handler, bool requireAuthentication = true) where T : struct, IBroadcast {
        string type = typeof(T).FullName;
        decoders[type] = (from, payload) => { T message = Managing.Codec.Decode<T>(payload); foreach (var h in handlers[type].ToArray()) ((Action<NetworkConnection, T, Channel>)h)(from, message, Channel.Reliable); };
        if (!handlers.TryGetValue(type, out var list)) handlers[type] = list = new List<Delegate>();
        list.Add(handler);
    }
    public void UnregisterBroadcast<T>(Action<NetworkConnection, T, Channel> handler) where T : struct, IBroadcast { if (handlers.TryGetValue(typeof(T).FullName, out var list)) list.Remove(handler); }
    public void Broadcast<T>(NetworkConnection connection, T message) where T : struct, IBroadcast {
        if (!Started || connection == null) return;
        byte[] payload = Managing.Codec.Encode(message);
        if (connection.IsLocalClient) manager.ClientManager.inbox.Enqueue((typeof(T).FullName, payload)); else connection.Send(typeof(T).FullName, payload);
    }
    public void Broadcast<T>(T message) where T : struct, IBroadcast { foreach (var c in Clients) Broadcast(c, message); }
    internal void Deliver(NetworkConnection from, string type, byte[] payload) => inbox.Enqueue((from, type, payload));
    internal void Pump() {
        while (inbox.TryDequeue(out var m)) {
            if (m.type == null) { lock (clients) clients.Add(m.from); OnRemoteConnectionState?.Invoke(m.from, new RemoteConnectionStateArgs(RemoteConnectionState.Started)); }
            else if (m.type == "") { lock (clients) { clients.Remove(m.from); ids.Remove(m.from.ClientId); } m.from.Close(); OnRemoteConnectionState?.Invoke(m.from, new RemoteConnectionStateArgs(RemoteConnectionState.Stopped)); }
            else if (Started && decoders.TryGetValue(m.type, out var decode)) try { decode(m.from, m.payload); } catch (Exception e) { Console.Error.WriteLine("Broadcast " + m.type + " failed: " + e); }
        }
    }
    /// <summary>Marks every network behaviour of the object spawned on the server, owned by ownerConnection.</summary>
    public void Spawn(GameObject go, NetworkConnection ownerConnection = null) {
        foreach (var b in go.GetComponentsInChildren<NetworkBehaviour>(true)) { b.spawned = b.serverInitialized = true; b.deinitializing = false; b.ownerConnection = ownerConnection; }
        foreach (var n in go.GetComponentsInChildren<NetworkObject>(true)) n.spawned = true;
    }
    /// <summary>Despawned objects are destroyed.</summary>
    public void Despawn(GameObject go) {
        foreach (var b in go.GetComponentsInChildren<NetworkBehaviour>(true)) { b.deinitializing = true; b.spawned = b.serverInitialized = false; }
        UnityEngine.Object.Destroy(go);
    }
}
}

namespace FishNet.Managing.Client {
public sealed class ClientManager {
    readonly Dictionary<string, List<Delegate>> handlers = new();
    readonly Dictionary<string, Action<byte[]>> decoders = new();
    internal readonly ConcurrentQueue<(string type, byte[] payload)> inbox = new();
    Server.ServerManager localServer;
    NetworkConnection server;
    public bool Started { get; private set; }
    internal void Local(Server.ServerManager host) { localServer = host; server = host.AddLocal(); Started = true; }
    /// <summary>Connects to a host on 127.0.0.1:port.</summary>
    public void StartConnection(ushort port) {
        var socket = new TcpClient { NoDelay = true }; socket.Connect(IPAddress.Loopback, port);
        server = new NetworkConnection(0, false, socket); server.Listen((_, type, payload) => inbox.Enqueue((type, payload))); Started = true;
    }
    public void StopConnection() { Started = false; if (localServer == null) server?.Close(); }
    public void RegisterBroadcast<T>(Action<T, Channel> handler) where T : struct, IBroadcast {
        string type = typeof(T).FullName;
        decoders[type] = payload => { T message = Managing.Codec.Decode<T>(payload); foreach (var h in handlers[type].ToArray()) ((Action<T, Channel>)h)(message, Channel.Reliable); };
        if (!handlers.TryGetValue(type, out var list)) handlers[type] = list = new List<Delegate>();
        list.Add(handler);
    }
    public void UnregisterBroadcast<T>(Action<T, Channel> handler) where T : struct, IBroadcast { if (handlers.TryGetValue(typeof(T).FullName, out var list)) list.Remove(handler); }
    public void Broadcast<T>(T message) where T : struct, IBroadcast {
        if (!Started) return;
        byte[] payload = Managing.Codec.Encode(message);
        if (localServer != null) localServer.Deliver(server, typeof(T).FullName, payload); else server.Send(typeof(T).FullName, payload);
    }
    /// <summary>Runs the handlers of what arrived; the NetworkManager calls it every frame.</summary>
    public void Pump() {
        while (inbox.TryDequeue(out var m)) if (Started && decoders.TryGetValue(m.type, out var decode)) try { decode(m.payload); } catch (Exception e) { Console.Error.WriteLine("Broadcast " + m.type + " failed: " + e); }
    }
}
}

namespace FishNet.Managing.Object {
public sealed class SinglePrefabObjects {
    readonly List<NetworkObject> prefabs = new();
    public int GetObjectCount() => prefabs.Count;
    public void AddObject(NetworkObject networkObject, bool checkForDuplicates = false, bool initializeAdded = true) { if (!checkForDuplicates || !prefabs.Contains(networkObject)) prefabs.Add(networkObject); }
    public NetworkObject GetObject(int index) => prefabs[index];
}
}

namespace FishNet.Object {
public sealed class NetworkObject : MonoBehaviour {
    [NonSerialized] internal bool spawned;
    public bool IsSpawnable { get; private set; } = true;
    public bool IsSpawned => spawned;
    public void SetIsSpawnable(bool value) => IsSpawnable = value;
}
public abstract class NetworkBehaviour : MonoBehaviour {
    [NonSerialized] internal bool spawned, deinitializing, serverInitialized;
    [NonSerialized] internal NetworkConnection ownerConnection;
    public bool IsSpawned => spawned;
    public bool IsDeinitializing => deinitializing;
    public bool IsServerInitialized => serverInitialized;
    public NetworkConnection Owner => ownerConnection;
}
}
