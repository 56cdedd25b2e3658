using System;
using System.Diagnostics;
using System.IO;
using System.Net.Sockets;

/// <summary>
/// Runs the relay-site stand-in (stubs/relay/relay.py) on 127.0.0.2 with a free port for one test.
/// BaseUrl is its origin; Dispose stops it. seedJson, when given, replaces stubs/relay/seed.json.
/// </summary>
internal sealed class RelayStub : IDisposable
{
    public const string Host = "127.0.0.2";
    private readonly Process _process;
    private readonly string _seedPath;

    public string BaseUrl { get; }
    public int Port { get; }

    public RelayStub(string seedJson = null)
    {
        string script = Path.Combine(RepoRoot, "stubs", "relay", "relay.py");
        string args = "\"" + script + "\" --host " + Host + " --port 0";
        if (seedJson != null)
        {
            _seedPath = Path.Combine(Path.GetTempPath(), "relay-seed-" + Guid.NewGuid().ToString("N") + ".json");
            File.WriteAllText(_seedPath, seedJson);
            args += " --seed \"" + _seedPath + "\"";
        }
        var start = new ProcessStartInfo("python3", args)
        {
            UseShellExecute = false,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            CreateNoWindow = true
        };
        _process = Process.Start(start);
        _process.ErrorDataReceived += delegate { };
        _process.BeginErrorReadLine();
        var line = _process.StandardOutput.ReadLineAsync();
        if (!line.Wait(TimeSpan.FromSeconds(20)) || line.Result == null || !int.TryParse(line.Result.Trim(), out int port))
        {
            Dispose();
            throw new InvalidOperationException("relay stand-in did not start");
        }
        Port = port;
        BaseUrl = "http://" + Host + ":" + port;
        using (var probe = new TcpClient()) probe.Connect(Host, port);
    }

    /// <summary>The worktree root: the first folder above the test assembly that holds stubs/relay.</summary>
    public static string RepoRoot
    {
        get
        {
            // CodeBase, not Location: the xunit runner may run a shadow copy from a temp folder.
            string dir = Path.GetDirectoryName(new Uri(typeof(RelayStub).Assembly.CodeBase).LocalPath);
            while (dir != null && !File.Exists(Path.Combine(dir, "stubs", "relay", "relay.py"))) dir = Path.GetDirectoryName(dir);
            return dir ?? throw new DirectoryNotFoundException("stubs/relay/relay.py not found above the test assembly");
        }
    }

    public void Dispose()
    {
        try { if (!_process.HasExited) { _process.Kill(); _process.WaitForExit(5000); } } catch { }
        _process.Dispose();
        if (_seedPath != null) try { File.Delete(_seedPath); } catch { }
    }
}
