/*
 * Each test starts one or more example processes, drives them by command and waits for lines in
 * their output. The checks therefore cover the plug-in and the game's networking together, across
 * processes.
 */
namespace GameModeCore.Tests;

/// <summary>Two or more copies of the example, playing together on a loopback port.</summary>
public class SessionTests
{
    /// <summary>
    /// Mode arguments read id:version:policy, and both of these use version 1.
    /// </summary>
    private const string Native = "test.native:1:native", Managed = "test.managed:1:managed";

    [Fact]
    public void ClientJoinsAClassicHostPlaysTheOpeningAndSpawns()
    {
        using var host = Game.Host(out int port);
        using var client = new Game().Do($"join {port}");
        // The host starts only once client 1's connection is in its output, so the client is
        // present for the start.
        host.WaitFor("Client 1 Started").Do("start");

        client.WaitFor("The opening plays");
        host.WaitFor("Client 1 asks to spawn its player (validated: True)").WaitFor("Spawned the player of client 1");
    }

    [Fact]
    public void HostForgetsAClientThatLeaves()
    {
        using var host = Game.Host(out int port).Do("start");
        using var client = new Game().Do($"join {port}");
        host.WaitFor("Client 1 asks to spawn its player (validated: True)");

        client.Do("leave");
        // After the client leaves, the host reports client 1 Stopped and no longer validated.
        host.WaitFor("Client 1 Stopped (validated: False)");
    }

    [Fact]
    public void ClickingAModeInThePanelSelectsAndMarksIt()
    {
        using var game = new Game("--mode", Native).Do("click test.native").Do("gui");

        game.WaitFor("[test.native (selected)]").WaitFor("Game mode: test.native");
    }

    [Fact]
    public void NativeHostAcceptsAClientWithItsModeAndVersion()
    {
        using var host = Game.Host(out int port, Native);
        using var client = new Game("--mode", Native).Do($"join {port}");
        client.WaitFor("Active mode: test.native");
        host.Do("start");

        client.WaitFor("The opening plays");
        host.WaitFor("Spawned the player of client 1");
        Assert.Equal(0, client.Count("[Error"));
    }

    [Fact]
    public void NativeHostRefusesOtherVersionsAndMissingModesAndKicksThemAtTheStart()
    {
        using var host = Game.Host(out int port, Native);
        // Both joiners are refused: one declares the host's mode at version 2, and the other lacks
        // the mode.
        using var otherVersion = new Game("--mode", "test.native:2:native").Do($"join {port}");
        using var withoutMode = new Game().Do($"join {port}");
        otherVersion.WaitFor("[Error:GameModeCore] The host requires test.native.");
        withoutMode.WaitFor("[Error:GameModeCore] The host requires test.native.");

        withoutMode.Do("gui").WaitFor("Game mode: Classic (The host requires test.native.)");
        // Starting kicks both refused clients, so only the host's own player spawns.
        host.Do("start").WaitFor("Kicked client", times: 2);
        otherVersion.WaitFor("Local connection Stopped");
        Assert.Equal(1, host.Count("Spawned the player"));
    }

    [Fact]
    public void HelloAdvertisesOnlyTheFirst64Modes()
    {
        using var host = Game.Host(out int port, Native);
        // Classic and 63 others fill the hello, so the host's mode, 65th, is never sent.
        var modes = Enumerable.Range(0, 63).SelectMany(i => new[] { "--mode", $"tests.filler{i}:1:native" }).Concat(new[] { "--mode", Native });
        // The client does have test.native registered, so its refusal comes only from the hello
        // limit.
        using var client = new Game(modes.ToArray()).Do($"join {port}");

        client.WaitFor("The host requires test.native.");
    }

    [Fact]
    public void ManagedHostHoldsSpawnsAndOpeningsUntilItStartsGameplay()
    {
        using var host = Game.Host(out int port, Managed);
        using var client = new Game("--mode", Managed).Do($"join {port}");
        client.WaitFor("Managed startup ready");
        // A client may not start managed gameplay, and the attempt shows up as an error in its
        // output.
        client.Do("managed").WaitFor("[Error] InvalidOperationException: Managed gameplay can only be started by the host");

        // Two starts bring two spawn requests from client 1, yet the host defers the spawn only
        // once and spawns nothing.
        host.Do("start").Do("start").WaitFor("Client 1 asks to spawn its player", times: 2);
        Assert.Equal(1, host.Count("Deferred managed player spawn for client 1."));
        Assert.Equal(0, host.Count("Spawned the player"));
        Assert.Equal(0, client.Count("The opening plays"));

        // Starting managed gameplay releases the held spawn and tells the client, whose opening is
        // cut short.
        host.Do("managed").WaitFor("Spawned the player of client 1");
        client.WaitFor("The opening is cut short").WaitFor("Local player shown: True");
        // A client that joins after gameplay has started still receives the start and is spawned.
        using var late = new Game("--mode", Managed).Do($"join {port}");
        late.WaitFor("Received managed gameplay start");
        host.WaitFor("Spawned the player of client 2");
    }

    [Fact]
    public void LeavingClientFallsBackToClassicWhileTheHostKeepsItsMode()
    {
        using var host = Game.Host(out int port, Native);
        using var client = new Game("--mode", Native).Do($"join {port}");
        client.WaitFor("Active mode: test.native").Do("leave");

        // The client returns to the Classic mode id after leaving.
        client.WaitFor("Active mode: LanvoRo.GameModeCore.Classic");
        host.Do("leave").Do("gui").WaitFor("[test.native (selected)]");
        // The host keeps its selected mode after leaving and never reports Classic as active.
        Assert.Equal(0, host.Count("Active mode: LanvoRo.GameModeCore.Classic"));
    }
}
