/*
 * Runs the example host program as a child dotnet process. Commands go to its standard input, and
 * its output lines are gathered so tests can poll them for expected text.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;

namespace GameModeCore.Tests;

/// <summary>One copy of the example host program, driven through its standard input.</summary>
internal sealed class Game : IDisposable
{
    private readonly Process _process;
    private readonly List<string> _lines = new();

    public Game(params string[] args)
    {
        var start = new ProcessStartInfo("dotnet") { RedirectStandardInput = true, RedirectStandardOutput = true };
        start.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "Example.dll"));
        foreach (var arg in args) start.ArgumentList.Add(arg);
        _process = Process.Start(start)!;
        // Lines arrive on another thread, so every reader of _lines takes the same lock.
        _process.OutputDataReceived += (_, line) => { if (line.Data != null) lock (_lines) _lines.Add(line.Data); };
        _process.BeginOutputReadLine();
    }

    public string Output { get { lock (_lines) return string.Join("\n", _lines); } }

    public static int FreePort()
    {
        // Port 0 lets the system pick an unused port, which is then released for the example to
        // bind.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        int port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    /// <summary>Hosts on a free port with the mode given, chosen in the panel first.</summary>
    public static Game Host(out int port, string? mode = null)
    {
        port = FreePort();
        // Mode arguments read id:version:policy, and the panel button is clicked by the id alone,
        // before hosting.
        var host = mode == null ? new Game() : new Game("--mode", mode).Do($"click {mode.Split(':')[0]}");
        // Client 0 is the host's own connection, the first one the server accepts.
        host.Do($"host {port}").WaitFor("Client 0 Started");
        return host;
    }

    public Game Do(string command)
    {
        _process.StandardInput.WriteLine(command);
        return this;
    }

    /// <summary>Waits until the output holds the text the given number of times.</summary>
    public Game WaitFor(string text, int times = 1)
    {
        // Polls every 20 ms for up to 20 seconds, then throws with the whole output so the failure
        // shows what did arrive.
        for (var deadline = DateTime.UtcNow.AddSeconds(20); Count(text) < times; Thread.Sleep(20))
            if (DateTime.UtcNow > deadline) throw new TimeoutException($"'{text}' did not come; the output:\n{Output}");
        return this;
    }

    /// <summary>
    /// Counts matching lines, so text that occurs twice in one line counts once.
    /// </summary>
    public int Count(string text) { lock (_lines) return _lines.Count(line => line.Contains(text)); }

    public void Dispose()
    {
        _process.Kill();
        _process.Dispose();
    }
}
