/*
 * Checks the plug-in inside the test process, without a game process. It covers Awake installing
 * the Harmony patches, GameModeDefinition validating its arguments, and GameModeApi's registry and
 * rejection state. GameModeApi is static and shared by every test in the run, and it refuses a
 * repeated id, so each test registers ids no other test uses.
 */
using System.Reflection;
using HarmonyLib;

namespace GameModeCore.Tests;

public class PluginTests
{
    [Fact]
    public void PluginStartsAndPatchesTheGame()
    {
        // As BepInEx does: create the plug-in and let Unity call its Awake.
        var plugin = new Plugin();
        // Awake is non-public, so it is found and invoked by reflection.
        typeof(Plugin).GetMethod("Awake", BindingFlags.Instance | BindingFlags.NonPublic)!.Invoke(plugin, null);

        var patched = Harmony.GetAllPatchedMethods().Select(method => $"{method.DeclaringType!.Name}.{method.Name}");
        // Superset passes as long as these six appear among the patched methods, whatever else is
        // patched.
        Assert.Superset(new HashSet<string> { "Client.OnStartClient", "Server.OnStartClient", "Server.OnStopClient", "Server.RpcLogic___SpawnPlayer___1871804056", "MainMenuManager.CrashAnimation", "ConnectionManager.OnClientConnectionState" }, patched.ToHashSet());
    }

    /// <summary>
    /// Each row breaks one rule: a blank id, an empty name, version 0, and a policy value the enum
    /// does not define.
    /// </summary>
    [Theory]
    [InlineData(" ", "Name", 1, GameModeStartupPolicy.Native)]
    [InlineData("tests.id", "", 1, GameModeStartupPolicy.Native)]
    [InlineData("tests.id", "Name", 0, GameModeStartupPolicy.Native)]
    [InlineData("tests.id", "Name", 1, (GameModeStartupPolicy)2)]
    public void DefinitionRefusesAMissingIdOrNameAVersionBelowOneAndAnUnknownPolicy(string id, string name, int version, GameModeStartupPolicy policy)
        => Assert.ThrowsAny<ArgumentException>(() => new GameModeDefinition(id, name, version, policy));

    [Fact]
    public void ModModRegistersModesAfterClassicAndCannotReplaceOrRepeatOne()
    {
        GameModeApi.Register(new GameModeDefinition("tests.mode", "Mode", 2, GameModeStartupPolicy.Managed));

        Assert.Throws<InvalidOperationException>(() => GameModeApi.Register(new GameModeDefinition("tests.mode", "Again")));
        // The Classic id is already taken, so registering it again is refused like any other
        // repeated id.
        Assert.Throws<InvalidOperationException>(() => GameModeApi.Register(new GameModeDefinition(GameModeApi.ClassicModeId, "Mine")));
        Assert.Throws<ArgumentNullException>(() => GameModeApi.Register(null!));
        Assert.Equal(GameModeApi.ClassicModeId, GameModeApi.Modes[0].Id);
        var mode = Assert.Single(GameModeApi.Modes, mode => mode.Id == "tests.mode");
        Assert.Equal((2, GameModeStartupPolicy.Managed), (mode.NetworkVersion, mode.StartupPolicy));
        // Ids are compared case-sensitively, so the upper-case spelling finds nothing.
        Assert.False(GameModeApi.TryGet("TESTS.MODE", out _));
    }

    [Fact]
    public void HostsRejectionStaysWhenItsModeIsRegisteredLater()
    {
        // As a refused client does: adopt the host's mode, not yet registered, with its reason.
        typeof(GameModeApi).GetMethod("Activate", BindingFlags.Static | BindingFlags.NonPublic)!.Invoke(null, new object?[] { "tests.late", "The host requires tests.late." });
        // Registering the mode afterwards must not clear the reason that Activate stored.
        GameModeApi.Register(new GameModeDefinition("tests.late", "Late"));

        // Reflection writes CanStart's out parameter back into this array, so canStart[0] holds
        // the reason after the call.
        var canStart = new object?[] { null };
        Assert.False((bool)typeof(GameModeApi).GetMethod("CanStart", BindingFlags.Static | BindingFlags.NonPublic)!.Invoke(null, canStart)!);
        Assert.Equal("The host requires tests.late.", canStart[0]);
    }
}
