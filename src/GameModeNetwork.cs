/*
 * Runs a mode handshake over FishNet broadcasts and gates the game's own startup on it. When the
 * local client starts, it sends a hello listing up to 64 registered mode ids with their network
 * versions. The server accepts the client only if one entry matches the active mode's id and
 * version, records it in ValidatedClients and replies. Harmony patches send that hello, activate
 * the host's selection, reset on stop, and intercept player spawns and the menu opening. Managed
 * modes hold those back until the host calls StartManagedGameplay. Static flags carry this state
 * between the patches and the handlers.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using FishNet;
using FishNet.Broadcast;
using FishNet.Connection;
using FishNet.Managing.Logging;
using FishNet.Managing.Server;
using FishNet.Object;
using FishNet.Serializing;
using FishNet.Transporting;

namespace GameModeCore
{
    /// <summary>
    /// The arrays are parallel: index i pairs ModeIds[i] with NetworkVersions[i].
    /// </summary>
    internal readonly record struct ModeHello(string[] ModeIds, int[] NetworkVersions) : IBroadcast;

    /// <summary>
    /// Carries the server's active mode id and version. Message is empty when Accepted is true and
    /// holds the rejection text otherwise.
    /// </summary>
    internal readonly record struct ModeReply(string ModeId, int NetworkVersion, bool Accepted, string Message) : IBroadcast;

    /// <summary>
    /// Has no payload; receiving it is the whole signal.
    /// </summary>
    internal readonly record struct ManagedGameplayStart : IBroadcast;

    internal static class GameModeNetwork
    {
        /// <summary>
        /// Caps the modes sent or read in a hello. It is below 256, so WriteHello's byte count
        /// never wraps.
        /// </summary>
        private const int MaximumModes = 64;
        private static readonly HashSet<int> ValidatedClients = new();
        /// <summary>
        /// Holds at most one held-back spawn per client id. A later deferred call for the same
        /// client replaces the earlier one.
        /// </summary>
        private static readonly Dictionary<int, Action> PendingPlayerSpawns = new();
        /// <summary>
        /// _bypassOpening and _bypassSpawn are true only while this class itself calls a patched
        /// method, so the matching prefix lets that call through.
        /// </summary>
        private static bool _clientRegistered, _serverRegistered, _awaitingModeReply, _openingPending, _bypassOpening, _bypassSpawn;
        private static bool _managedGameplayStarted;
        /// <summary>
        /// The handlers are cached in fields so each RegisterBroadcast receives one stable delegate
        /// instance.
        /// </summary>
        private static readonly Action<NetworkConnection, ModeHello, Channel> ServerHelloHandler = OnServerHello;
        private static readonly Action<ModeReply, Channel> ClientReplyHandler = OnClientReply;
        private static readonly Action<ManagedGameplayStart, Channel> ManagedStartHandler = OnManagedStart;

        internal static bool IsServer => Server.Instance && Server.Instance.IsServerInitialized;
        internal static bool IsClientValidated(int clientId) => ValidatedClients.Contains(clientId);

        internal static void Initialize()
        {
            // ModeReply is read back in exactly the order it is written here (string, int, bool,
            // string), so the two lambdas must change together.
            GenericWriter<ModeHello>.SetWrite(WriteHello);
            GenericReader<ModeHello>.SetRead(ReadHello);
            GenericWriter<ModeReply>.SetWrite((writer, message) =>
            {
                writer.WriteString(message.ModeId);
                writer.WriteInt32(message.NetworkVersion);
                writer.WriteBoolean(message.Accepted);
                writer.WriteString(message.Message);
            });
            GenericReader<ModeReply>.SetRead(reader => new ModeReply(reader.ReadStringAllocated(), reader.ReadInt32(), reader.ReadBoolean(), reader.ReadStringAllocated()));
            GenericWriter<ManagedGameplayStart>.SetWrite((_, _) => { });
            GenericReader<ManagedGameplayStart>.SetRead(_ => new ManagedGameplayStart());
        }

        /// <summary>
        /// Each side registers once, and only when its manager exists. SendHello and the server
        /// start patch both call this, so whichever runs later fills in the missing side.
        /// </summary>
        internal static void Register()
        {
            if (!_clientRegistered && InstanceFinder.ClientManager)
            {
                InstanceFinder.ClientManager.RegisterBroadcast(ClientReplyHandler);
                InstanceFinder.ClientManager.RegisterBroadcast(ManagedStartHandler);
                _clientRegistered = true;
            }
            if (!_serverRegistered && InstanceFinder.ServerManager)
            {
                // With requireAuthentication set, hellos from unauthenticated connections are not
                // handled.
                InstanceFinder.ServerManager.RegisterBroadcast(ServerHelloHandler, requireAuthentication: true);
                InstanceFinder.ServerManager.OnRemoteConnectionState += OnRemoteConnectionState;
                _serverRegistered = true;
            }
        }

        internal static void SendHello()
        {
            Register();
            if (!InstanceFinder.ClientManager) return;
            // Modes past the 64th in registration order are left out. With 70 registered, the last
            // 6 are never offered, so a host needing one of them rejects this client.
            int count = Math.Min(GameModeApi.Modes.Count, MaximumModes);
            var ids = new string[count]; var versions = new int[count];
            for (int i = 0; i < count; i++) { ids[i] = GameModeApi.Modes[i].Id; versions[i] = GameModeApi.Modes[i].NetworkVersion; }
            InstanceFinder.ClientManager.Broadcast(new ModeHello(ids, versions));
        }

        /// <summary>
        /// Returns true to let the original spawn run. Classic mode and replayed spawns always
        /// pass. In a managed mode, a spawn runs only after gameplay has started for a validated
        /// client; otherwise it is stored and skipped. In other modes, an unvalidated or missing
        /// connection is refused, and a connection, if present, is kicked with a warning.
        /// </summary>
        internal static bool AllowOrDeferSpawn(NetworkConnection? connection, Action spawn)
        {
            if (_bypassSpawn || GameModeApi.IsActive(GameModeApi.ClassicModeId)) return true;
            if (connection != null && IsManagedMode())
            {
                if (_managedGameplayStarted && ValidatedClients.Contains(connection.ClientId)) return true;
                bool first = !PendingPlayerSpawns.ContainsKey(connection.ClientId);
                PendingPlayerSpawns[connection.ClientId] = spawn;
                // Logs only the first deferral per client, so repeated spawn requests don't flood
                // the log.
                if (first) Plugin.Log.LogInfo($"Deferred managed player spawn for client {connection.ClientId}.");
                return false;
            }
            if (connection != null && ValidatedClients.Contains(connection.ClientId)) return true;
            string reason = $"Game mode handshake failed for '{GameModeApi.ActiveModeId}'.";
            Plugin.Log.LogWarning(reason);
            connection?.Kick(KickReason.UnexpectedProblem, LoggingType.Warning, reason);
            return false;
        }

        /// <summary>
        /// The opening is allowed at once only when no reply is awaited and the mode is not
        /// managed. Otherwise it is suppressed and marked pending so an accepted native reply can
        /// play it.
        /// </summary>
        internal static bool AllowNativeOpening()
        {
            if (_bypassOpening) return true;
            if (!_awaitingModeReply && !IsManagedMode()) return true;
            _openingPending = true;
            return false;
        }

        internal static void ObserveClientState(ClientConnectionStateArgs args)
        {
            // A new local connection starts waiting for the server's reply and forgets any
            // previous session's opening, start and readiness state.
            if (args.ConnectionState == LocalConnectionState.Started) { _awaitingModeReply = true; _openingPending = false; _managedGameplayStarted = false; GameModeApi.ResetManagedStartup(); }
            else if (args.ConnectionState == LocalConnectionState.Stopping) ResetClientStartup();
        }

        /// <summary>
        /// Only the server running a managed mode may call this, and further calls do nothing. The
        /// start message goes only to clients that are authenticated and validated now. Clients
        /// validated later get it from OnServerHello.
        /// </summary>
        internal static void StartManagedGameplay()
        {
            if (!IsServer || !IsManagedMode()) throw new InvalidOperationException("Managed gameplay can only be started by the host of a managed game mode.");
            if (_managedGameplayStarted) return;
            _managedGameplayStarted = true;
            Plugin.Log.LogInfo($"Starting managed gameplay with {PendingPlayerSpawns.Count} deferred player spawn(s).");
            foreach (var connection in InstanceFinder.ServerManager.Clients.Values)
                if (connection.IsAuthenticated && ValidatedClients.Contains(connection.ClientId))
                    InstanceFinder.ServerManager.Broadcast(connection, new ManagedGameplayStart());
            ReleasePendingSpawns();
        }

        internal static void Reset()
        {
            // On a client, the active mode falls back to Classic. On the server, the active mode
            // is left as it is.
            ValidatedClients.Clear(); PendingPlayerSpawns.Clear(); _managedGameplayStarted = false; ResetClientStartup();
            if (!IsServer) GameModeApi.Activate(GameModeApi.ClassicModeId);
        }

        /// <summary>
        /// Accepts a hello only if it lists the active mode's id with the same network version. The
        /// reply is sent either way. A rejected client loses its validation and any held spawn.
        /// </summary>
        private static void OnServerHello(NetworkConnection connection, ModeHello message, Channel _)
        {
            var active = GameModeApi.ActiveMode;
            // ActiveMode is null when the active id is unregistered. The client is then rejected,
            // and the reply carries version 0.
            bool accepted = active != null && HasCompatibleMode(message, active);
            if (accepted) ValidatedClients.Add(connection.ClientId);
            else { ValidatedClients.Remove(connection.ClientId); PendingPlayerSpawns.Remove(connection.ClientId); }
            string reason = accepted ? "" : $"The host requires {GameModeApi.ActiveModeId}.";
            InstanceFinder.ServerManager.Broadcast(connection, new ModeReply(GameModeApi.ActiveModeId, active?.NetworkVersion ?? 0, accepted, reason));
            // A client validated after managed gameplay began gets the start message at once, and
            // its held spawn is released.
            if (accepted && _managedGameplayStarted)
            {
                InstanceFinder.ServerManager.Broadcast(connection, new ManagedGameplayStart());
                ReleasePendingSpawns();
            }
        }

        private static void OnClientReply(ModeReply message, Channel _)
        {
            // On rejection, the host's mode becomes active with the message as its blocked reason,
            // so CanStart fails. The pending opening is dropped without playing.
            if (!message.Accepted)
            {
                Plugin.Log.LogError(message.Message);
                GameModeApi.Activate(message.ModeId, message.Message);
                _awaitingModeReply = _openingPending = false;
                return;
            }
            GameModeApi.Activate(message.ModeId);
            _awaitingModeReply = false;
            // Managed modes announce readiness and wait for the host's start. Native modes play
            // the opening that AllowNativeOpening held back, if there is one.
            if (IsManagedMode()) GameModeApi.NotifyManagedStartupReady();
            else PlayPendingOpening();
        }

        private static bool HasCompatibleMode(ModeHello message, GameModeDefinition active)
        {
            // Uses the shorter array, so mismatched lengths stop early instead of throwing.
            int count = Math.Min(message.ModeIds.Length, message.NetworkVersions.Length);
            for (int i = 0; i < count; i++)
                if (message.ModeIds[i] == active.Id && message.NetworkVersions[i] == active.NetworkVersion) return true;
            return false;
        }

        private static void OnRemoteConnectionState(NetworkConnection connection, RemoteConnectionStateArgs args)
        {
            if (args.ConnectionState == RemoteConnectionState.Stopped) { ValidatedClients.Remove(connection.ClientId); PendingPlayerSpawns.Remove(connection.ClientId); }
        }

        /// <summary>
        /// Ignored unless the active mode is managed. Both menu calls run with _bypassOpening set,
        /// so the patched CrashAnimation is not suppressed. The finally block clears the flag even
        /// if they throw.
        /// </summary>
        private static void OnManagedStart(ManagedGameplayStart _, Channel __)
        {
            if (!IsManagedMode()) return;
            Plugin.Log.LogInfo("Received managed gameplay start; leaving the menu without the native opening.");
            _openingPending = false; _bypassOpening = true;
            try
            {
                MainMenuManager.CrashAnimation(); MainMenuManager.InstantCrash();
                Player.ToggleLocalPlayer(true); PlayerCamera.ToggleMouse(PauseManager.IsPaused || MainMenuManager.IsInMenu);
            }
            finally { _bypassOpening = false; }
        }

        private static bool IsManagedMode() => GameModeApi.ActiveMode?.StartupPolicy == GameModeStartupPolicy.Managed;

        private static void PlayPendingOpening()
        {
            if (!_openingPending) return;
            _openingPending = false; _bypassOpening = true;
            try { MainMenuManager.CrashAnimation(); } finally { _bypassOpening = false; }
        }

        private static void ReleasePendingSpawns()
        {
            // Both sets are copied to arrays before the dictionary is changed. Only validated
            // clients are released; spawns for unvalidated clients stay held.
            var actions = PendingPlayerSpawns.Where(pair => ValidatedClients.Contains(pair.Key)).Select(pair => pair.Value).ToArray();
            foreach (var clientId in PendingPlayerSpawns.Keys.Where(ValidatedClients.Contains).ToArray()) PendingPlayerSpawns.Remove(clientId);
            // Each stored action calls the patched spawn method again. With this flag set, the
            // prefix returns true for that replay instead of deferring it a second time.
            _bypassSpawn = true;
            try { foreach (var spawn in actions) spawn(); } finally { _bypassSpawn = false; }
        }

        private static void ResetClientStartup() { _awaitingModeReply = _openingPending = _bypassOpening = false; GameModeApi.ResetManagedStartup(); }

        private static void WriteHello(Writer writer, ModeHello message)
        {
            // For example, 70 ids and 68 versions give min(68, 70) = 68, capped to 64 and written
            // as one byte.
            var count = (byte)Math.Min(Math.Min(message.ModeIds.Length, message.NetworkVersions.Length), MaximumModes);
            writer.WriteUInt8Unpacked(count);
            for (int i = 0; i < count; i++) { writer.WriteString(message.ModeIds[i]); writer.WriteInt32(message.NetworkVersions[i]); }
        }

        private static ModeHello ReadHello(Reader reader)
        {
            // The count is capped at 64 on read as well.
            var count = Math.Min(reader.ReadUInt8Unpacked(), MaximumModes);
            var ids = new string[count]; var versions = new int[count];
            for (int i = 0; i < count; i++) { ids[i] = reader.ReadStringAllocated(); versions[i] = reader.ReadInt32(); }
            return new ModeHello(ids, versions);
        }
    }

    [HarmonyLib.HarmonyPatch(typeof(Client), nameof(Client.OnStartClient))]
    internal static class ClientStartPatch
    {
        /// <summary>
        /// Only the local player's own Client object sends a hello, so one client process sends one
        /// hello per start.
        /// </summary>
        private static void Postfix(Client __instance) { if (__instance.Owner.IsLocalClient) GameModeNetwork.SendHello(); }
    }

    /// <summary>
    /// Registers the handlers when this object starts. On the server, it makes the selected mode
    /// active, which also clears any blocked reason left from a rejection.
    /// </summary>
    [HarmonyLib.HarmonyPatch(typeof(Server), nameof(Server.OnStartClient))]
    internal static class ServerStartPatch
    {
        /// <summary>
        /// On the host, the chosen mode becomes the active one.
        /// </summary>
        private static void Postfix() { GameModeNetwork.Register(); if (GameModeNetwork.IsServer) GameModeApi.Activate(GameModeApi.SelectedModeId); }
    }

    [HarmonyLib.HarmonyPatch(typeof(Server), nameof(Server.OnStopClient))]
    internal static class ServerStopPatch
    {
        /// <summary>
        /// As a prefix, the reset happens before the original stop logic runs.
        /// </summary>
        private static void Prefix() => GameModeNetwork.Reset();
    }

    [HarmonyLib.HarmonyPatch(typeof(Server), nameof(Server.RpcLogic___SpawnPlayer___1871804056))]
    internal static class SpawnPlayerPatch
    {
        /// <summary>
        /// Returning false skips the original spawn. The stored lambda repeats the same call with
        /// the same arguments on Server.Instance, and __14 is the connection that decides the
        /// outcome.
        /// </summary>
        private static bool Prefix(UnityEngine.Vector3 __0, UnityEngine.Vector3 __1, UnityEngine.Vector3 __2, UnityEngine.Vector3 __3, UnityEngine.Vector3 __4, UnityEngine.Vector3 __5, UnityEngine.Vector3 __6, UnityEngine.Vector3 __7, UnityEngine.Vector3 __8, UnityEngine.Vector3 __9, byte __10, byte __11, byte __12, bool __13, NetworkConnection? __14)
            => GameModeNetwork.AllowOrDeferSpawn(__14, () => Server.Instance.RpcLogic___SpawnPlayer___1871804056(__0, __1, __2, __3, __4, __5, __6, __7, __8, __9, __10, __11, __12, __13, __14));
    }

    [HarmonyLib.HarmonyPatch(typeof(MainMenuManager), nameof(MainMenuManager.CrashAnimation))]
    internal static class NativeOpeningPatch
    {
        /// <summary>
        /// A false result suppresses the original opening call.
        /// </summary>
        private static bool Prefix() => GameModeNetwork.AllowNativeOpening();
    }

    [HarmonyLib.HarmonyPatch(typeof(ConnectionManager), "OnClientConnectionState")]
    internal static class ClientConnectionStatePatch
    {
        /// <summary>
        /// As a prefix, the connection state is observed before the original handler reacts to it.
        /// </summary>
        private static void Prefix(ClientConnectionStateArgs __0) => GameModeNetwork.ObserveClientState(__0);
    }
}
