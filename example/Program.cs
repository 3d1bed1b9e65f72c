// The example host program: it plays the part of BepInEx and the game around the plug-in, so that
// two copies of it can play together on this machine. Commands, one a line: host PORT, join PORT,
// gui, click TEXT, start, managed, leave, quit.
using System.Collections.Concurrent;
using System.Reflection;
using BepInEx;
using FishNet;
using FishNet.Broadcast;
using FishNet.Serializing;
using FishNet.Transporting;
using GameModeCore;
using UnityEngine;

var client = InstanceFinder.ClientManager;
var server = InstanceFinder.ServerManager;
bool roundStarted = false, watchingClients = false;

// As BepInEx does: create the plug-in that the assembly declares, and let Unity call its Awake.
var pluginType = typeof(GameModeApi).Assembly.GetTypes().Single(type => type.GetCustomAttribute<BepInPlugin>() != null);
var plugin = Activator.CreateInstance(pluginType)!;
Action Message(string name) => pluginType.GetMethod(name, BindingFlags.Instance | BindingFlags.NonPublic)!.CreateDelegate<Action>(plugin);
var onGui = Message("OnGUI");
Message("Awake")();

// As a mode mod does: register its modes and follow the active one.
GameModeApi.ActiveModeChanged += () => Console.WriteLine($"[Mode mod] Active mode: {GameModeApi.ActiveModeId}.");
GameModeApi.ManagedStartupReady += () => Console.WriteLine("[Mode mod] Managed startup ready.");
for (int i = 0; i + 1 < args.Length; i += 2)
    if (args[i] == "--mode") Try(() =>
    {
        var parts = args[i + 1].Split(':');
        GameModeApi.Register(new GameModeDefinition(parts[0], parts[0], int.Parse(parts[1]), Enum.Parse<GameModeStartupPolicy>(parts[2], ignoreCase: true)));
    });

// As the game does: its round start and spawn requests, and the objects that live while connected.
new ConnectionManager();
GenericWriter<RoundStart>.SetWrite((_, _) => { });
GenericReader<RoundStart>.SetRead(_ => new RoundStart());
GenericWriter<SpawnRequest>.SetWrite((_, _) => { });
GenericReader<SpawnRequest>.SetRead(_ => new SpawnRequest());
client.RegisterBroadcast<RoundStart>((_, _) => { MainMenuManager.CrashAnimation(); client.Broadcast(new SpawnRequest()); });
server.RegisterBroadcast<SpawnRequest>((connection, _, _) =>
{
    Console.WriteLine($"[Host] Client {connection.ClientId} asks to spawn its player (validated: {GameModeApi.IsClientValidated(connection.ClientId)}).");
    Server.Instance.RpcLogic___SpawnPlayer___1871804056(default, default, default, default, default, default, default, default, default, default, 0, 0, 0, false, connection);
});
client.OnClientConnectionState += args =>
{
    if (args.ConnectionState == LocalConnectionState.Started)
    {
        new Server().OnStartClient();
        // Subscribed after the plug-in's own handler, so the line shows what the plug-in left.
        if (!watchingClients) server.OnRemoteConnectionState += (connection, state) =>
        {
            Console.WriteLine($"[Host] Client {connection.ClientId} {state.ConnectionState} (validated: {GameModeApi.IsClientValidated(connection.ClientId)}).");
            // A client that joins a round already under way is sent its start too.
            if (state.ConnectionState == RemoteConnectionState.Started && roundStarted) server.Broadcast(connection, new RoundStart());
        };
        watchingClients = true;
        new Client(client.Connection!).OnStartClient();
    }
    else if (args.ConnectionState == LocalConnectionState.Stopped && Server.Instance)
    {
        Server.Instance.OnStopClient();
        UnityEngine.Object.Destroy(Server.Instance);
        MainMenuManager.IsInMenu = true;
    }
};

var lines = new BlockingCollection<string?>();
new Thread(() => { string? line; while ((line = Console.ReadLine()) != null) lines.Add(line); lines.Add(null); }) { IsBackground = true }.Start();
while (true)
{
    Try(InstanceFinder.Pump);
    if (!lines.TryTake(out var line, 20)) continue;
    if (line is null or "quit") break;
    Try(() => Run(line.Split(' ', 2)));
}

void Run(string[] command)
{
    switch (command[0])
    {
        case "host":
            server.StartConnection(ushort.Parse(command[1]));
            client.StartConnection("127.0.0.1", ushort.Parse(command[1]));
            break;
        case "join":
            client.StartConnection("127.0.0.1", ushort.Parse(command[1]));
            break;
        case "gui":
        case "click":
            GUILayout.Clicked = command.Length > 1 ? command[1] : null;
            onGui();
            GUILayout.Clicked = null;
            break;
        case "start":
            roundStarted = true;
            foreach (var connection in server.Clients.Values) server.Broadcast(connection, new RoundStart());
            break;
        case "managed":
            GameModeApi.StartManagedGameplay();
            break;
        case "leave":
            roundStarted = false;
            client.StopConnection();
            server.StopConnection(true);
            break;
        default:
            Console.WriteLine($"Unknown command: {command[0]}");
            break;
    }
}

static void Try(Action action)
{
    try { action(); }
    catch (Exception exception) { Console.WriteLine($"[Error] {exception.GetType().Name}: {exception.Message}"); }
}

readonly struct RoundStart : IBroadcast;
readonly struct SpawnRequest : IBroadcast;
