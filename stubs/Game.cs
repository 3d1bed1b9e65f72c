// Stand-in for the game's own assembly: the classes and methods that the plug-in patches or calls,
// in the global namespace as the game has them. Each method does what its name says and prints it;
// the patched ones are never inlined, so Harmony's patches run.
using System.Runtime.CompilerServices;
using FishNet;
using FishNet.Connection;
using FishNet.Object;
using FishNet.Transporting;
using UnityEngine;

/// <summary>
/// Each new Server replaces the static Instance, so Instance names the newest one even after
/// Destroy; the other methods only print, except that both opening methods of MainMenuManager clear
/// IsInMenu, which the example host sets back to true once the connection stops.
/// </summary>
public class Server : NetworkBehaviour
{
    public Server() => Instance = this;

    public static Server Instance { get; private set; } = null!;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void OnStartClient() => Console.WriteLine("[Game] The server object started.");

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void OnStopClient() => Console.WriteLine("[Game] The server object stopped.");

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RpcLogic___SpawnPlayer___1871804056(Vector3 position, Vector3 rotation, Vector3 head, Vector3 body, Vector3 leftHand, Vector3 rightHand,
        Vector3 leftFoot, Vector3 rightFoot, Vector3 velocity, Vector3 scale, byte team, byte skin, byte color, bool spectator, NetworkConnection? connection)
        => Console.WriteLine($"[Game] Spawned the player of client {connection?.ClientId}.");
}

public class Client : NetworkBehaviour
{
    public Client(NetworkConnection owner) => Owner = owner;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void OnStartClient() => Console.WriteLine("[Game] The client object started.");
}

public static class MainMenuManager
{
    public static bool IsInMenu = true;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void CrashAnimation() { IsInMenu = false; Console.WriteLine("[Game] The opening plays; the main menu is left."); }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void InstantCrash() { IsInMenu = false; Console.WriteLine("[Game] The opening is cut short; the main menu is left at once."); }
}

public static class Player
{
    public static void ToggleLocalPlayer(bool visible) => Console.WriteLine($"[Game] Local player shown: {visible}.");
}

public static class PlayerCamera
{
    public static void ToggleMouse(bool visible) => Console.WriteLine($"[Game] Mouse shown: {visible}.");
}

public static class PauseManager
{
    public static bool IsPaused;
}

public class ConnectionManager : MonoBehaviour
{
    public ConnectionManager() => InstanceFinder.ClientManager.OnClientConnectionState += OnClientConnectionState;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void OnClientConnectionState(ClientConnectionStateArgs args) => Console.WriteLine($"[Game] Local connection {args.ConnectionState}.");
}
