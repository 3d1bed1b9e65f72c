/*
 * Keeps the registry of game modes and the process-wide mode state: the registration order, the
 * selected mode, the active mode and any reason that blocks starting. The static constructor
 * registers Classic first, so Classic is always index 0 in Modes. Plugins add modes with Register.
 * The menu sets SelectedModeId through Select. The network layer calls Activate, either with the
 * host's selection or with the mode named in the server's reply. CanStart then reads the blocked
 * reason. ActiveModeChanged and ManagedStartupReady tell listeners when the active mode or managed
 * readiness changes.
 */
using System;
using System.Collections.Generic;

namespace GameModeCore
{
    public sealed class GameModeDefinition
    {
        /// <summary>
        /// Rejects blank ids or names and versions below 1. It also rejects policy values outside
        /// the enum, such as (GameModeStartupPolicy)2 cast from a byte.
        /// </summary>
        public GameModeDefinition(string id, string displayName, int networkVersion = 1, GameModeStartupPolicy startupPolicy = GameModeStartupPolicy.Native)
        {
            if (string.IsNullOrWhiteSpace(id)) throw new ArgumentException("A mode identifier is required.", nameof(id));
            if (string.IsNullOrWhiteSpace(displayName)) throw new ArgumentException("A display name is required.", nameof(displayName));
            if (networkVersion < 1) throw new ArgumentOutOfRangeException(nameof(networkVersion));
            if (!Enum.IsDefined(typeof(GameModeStartupPolicy), startupPolicy)) throw new ArgumentOutOfRangeException(nameof(startupPolicy));
            Id = id; DisplayName = displayName; NetworkVersion = networkVersion; StartupPolicy = startupPolicy;
        }

        public string Id { get; }
        public string DisplayName { get; }
        public int NetworkVersion { get; }
        public GameModeStartupPolicy StartupPolicy { get; }
    }

    public static class GameModeApi
    {
        public const string ClassicModeId = "LanvoRo.GameModeCore.Classic";

        /// <summary>
        /// Null means nothing blocks starting. Otherwise it holds the message that CanStart
        /// reports.
        /// </summary>
        private static string? _blockedReason;
        /// <summary>
        /// Holds modes in registration order for the public Modes view and the hello message.
        /// Definitions holds the same objects for lookup by exact id.
        /// </summary>
        private static readonly List<GameModeDefinition> Ordered = new();
        private static readonly Dictionary<string, GameModeDefinition> Definitions = new(StringComparer.Ordinal);
        /// <summary>
        /// This is a live view of Ordered, so modes registered later show up through Modes without
        /// reallocation.
        /// </summary>
        private static readonly System.Collections.ObjectModel.ReadOnlyCollection<GameModeDefinition> ReadOnlyModes = Ordered.AsReadOnly();

        static GameModeApi()
        {
            Add(new GameModeDefinition(ClassicModeId, "Classic"));
        }

        public static IReadOnlyList<GameModeDefinition> Modes => ReadOnlyModes;
        public static string ActiveModeId { get; private set; } = ClassicModeId;
        /// <summary>
        /// Returns null despite the null-forgiving operator when the active id names an
        /// unregistered mode, which happens after Activate with an unknown id.
        /// </summary>
        public static GameModeDefinition ActiveMode => Get(ActiveModeId)!;
        public static bool IsManagedStartupReady { get; private set; }
        public static event Action? ActiveModeChanged;
        public static event Action? ManagedStartupReady;

        public static void Register(GameModeDefinition definition)
        {
            if (definition == null) throw new ArgumentNullException(nameof(definition));
            if (definition.Id == ClassicModeId) throw new InvalidOperationException("The built-in Classic mode cannot be replaced.");
            Add(definition);
            // If the host's mode was activated before this plugin registered it, registering it
            // clears the "not installed" block. An explicit reason, such as a rejection, stays.
            if (ActiveModeId == definition.Id) { if (_blockedReason == NotInstalledReason(definition.Id)) _blockedReason = null; ActiveModeChanged?.Invoke(); }
            GameModeUi.Refresh();
        }

        /// <summary>
        /// Returns false for an unregistered active mode even when the ids match, so a blocked,
        /// not-installed mode never counts as active.
        /// </summary>
        public static bool IsActive(string modeId) => Get(ActiveModeId) != null && string.Equals(ActiveModeId, modeId, StringComparison.Ordinal);
        public static bool TryGet(string modeId, out GameModeDefinition? definition) => Definitions.TryGetValue(modeId, out definition);
        public static bool IsClientValidated(int clientId) => GameModeNetwork.IsClientValidated(clientId);
        public static void StartManagedGameplay() => GameModeNetwork.StartManagedGameplay();

        internal static string SelectedModeId { get; private set; } = ClassicModeId;

        internal static void Select(string modeId)
        {
            if (!Definitions.ContainsKey(modeId)) throw new KeyNotFoundException($"Game mode '{modeId}' is not registered.");
            SelectedModeId = modeId;
            GameModeUi.Refresh();
        }
        internal static void SelectClassic() => Select(ClassicModeId);

        internal static void Activate(string modeId, string? blockedReason = null)
        {
            // An explicit reason wins. Otherwise an unknown id gets the not-installed message, and
            // a registered one clears any previous block.
            blockedReason ??= Definitions.ContainsKey(modeId) ? null : NotInstalledReason(modeId);
            // The event fires only when the id or the reason actually differs. Re-activating the
            // same registered mode is silent, but the UI still refreshes.
            bool changed = !string.Equals(ActiveModeId, modeId, StringComparison.Ordinal) || _blockedReason != blockedReason;
            ActiveModeId = modeId;
            _blockedReason = blockedReason;
            // Selection follows activation only for installed modes, so a host's unknown mode
            // never becomes this player's selection.
            if (Definitions.ContainsKey(modeId)) SelectedModeId = modeId;
            // Every activation starts managed readiness again. Only a later accepted reply sets it
            // through NotifyManagedStartupReady.
            IsManagedStartupReady = false;
            if (changed) ActiveModeChanged?.Invoke();
            GameModeUi.Refresh();
        }

        internal static bool CanStart(out string reason)
        {
            reason = _blockedReason ?? "";
            // Needs both an empty reason and a registered active mode.
            return reason.Length == 0 && Definitions.ContainsKey(ActiveModeId);
        }

        private static string NotInstalledReason(string modeId) => $"Required game mode '{modeId}' is not installed.";
        internal static GameModeDefinition? Get(string id) => Definitions.TryGetValue(id, out var definition) ? definition : null;
        internal static void NotifyManagedStartupReady() { IsManagedStartupReady = true; ManagedStartupReady?.Invoke(); }
        internal static void ResetManagedStartup() => IsManagedStartupReady = false;

        /// <summary>
        /// Self-check that the constructor stores the startup policy it was given, both the default
        /// Native and an explicit Managed.
        /// </summary>
        internal static void Validate()
        {
            var native = new GameModeDefinition("test.native", "Native");
            var managed = new GameModeDefinition("test.managed", "Managed", startupPolicy: GameModeStartupPolicy.Managed);
            if (native.StartupPolicy != GameModeStartupPolicy.Native || managed.StartupPolicy != GameModeStartupPolicy.Managed)
                throw new InvalidOperationException("Game mode startup policy validation failed.");
        }

        private static void Add(GameModeDefinition definition)
        {
            // TryAdd runs before the list append, so a duplicate id throws without leaving a
            // second entry in Ordered.
            if (!Definitions.TryAdd(definition.Id, definition)) throw new InvalidOperationException($"Game mode '{definition.Id}' is already registered.");
            Ordered.Add(definition);
        }
    }
}
