using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace YouAreBeingLogged.Tests;

[CollectionDefinition("game")]
public class GameCollection : ICollectionFixture<GameFixture>;

/// <summary>
/// A dedicated server started as `host server` in a child process, and this process as a client,
/// started as `host client` starts.
/// </summary>
public sealed class GameFixture : IDisposable
{
    public const string ConfigName = "WelriDor.YouAreBeingLogged.cfg";
    public readonly string ServerDir = NewGameDir();
    public readonly string ClientDir = NewGameDir();
    public readonly int Port = FreePort();
    public readonly HostProcess Server;
    private static DateTime _lastEdit;

    public GameFixture()
    {
        Server = new HostProcess("server", ServerDir, "--port", Port.ToString());
        Host.Setup(ClientDir, dedicated: false);
        Host.StartClientGame("Tester");
        RunFrames(1.5);
    }

    public string ServerConfig => Path.Combine(ServerDir, "BepInEx", "config", ConfigName);
    public string ClientConfig => Path.Combine(ClientDir, "BepInEx", "config", ConfigName);

    /// <summary>A temp game folder with the built plugin in BepInEx/plugins.</summary>
    public static string NewGameDir(bool withPlugin = true)
    {
        var dir = Path.Combine(Path.GetTempPath(), "yabl-" + Guid.NewGuid().ToString("N")[..8]);
        var plugins = Directory.CreateDirectory(Path.Combine(dir, "BepInEx", "plugins")).FullName;
        if (withPlugin) File.Copy(Path.Combine(AppContext.BaseDirectory, "YouAreBeingLogged.dll"), Path.Combine(plugins, "YouAreBeingLogged.dll"));
        return dir;
    }

    public static int FreePort()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    /// <summary>Runs frames until the condition holds or the time is up; returns the condition.</summary>
    public static bool RunUntil(Func<bool> condition, double seconds = 5)
    {
        var end = DateTime.Now.AddSeconds(seconds);
        while (!condition())
        {
            if (DateTime.Now > end) return false;
            Host.Frame();
        }
        return true;
    }

    public static void RunFrames(double seconds) => RunUntil(() => false, seconds);

    /// <summary>
    /// Sets "key = value" in a config file, written whole and moved in place as an editor saves.
    /// Edits are spaced by more than the plugin's one-second reload window.
    /// </summary>
    public static void EditConfig(string path, string key, string value)
    {
        var wait = _lastEdit.AddSeconds(1.2) - DateTime.Now;
        if (wait > TimeSpan.Zero) RunFrames(wait.TotalSeconds);
        var lines = File.ReadAllLines(path);
        var index = Array.FindIndex(lines, l => l.StartsWith(key + " ="));
        Assert.True(index >= 0, $"{key} not in {path}");
        lines[index] = $"{key} = {value}";
        File.WriteAllLines(path + ".tmp", lines);
        File.Move(path + ".tmp", path, true);
        _lastEdit = DateTime.Now;
    }

    public void Dispose()
    {
        Server.Dispose();
        foreach (var dir in new[] { ServerDir, ClientDir })
            try { Directory.Delete(dir, true); } catch (IOException) { }
    }
}

/// <summary>The host program in a child process, with its standard output kept.</summary>
public sealed class HostProcess : IDisposable
{
    private readonly Process _process;
    private readonly StringBuilder _output = new();

    public HostProcess(params string[] args)
    {
        var start = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, RedirectStandardInput = true };
        start.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "host.dll"));
        foreach (var arg in args) start.ArgumentList.Add(arg);
        _process = Process.Start(start)!;
        _process.OutputDataReceived += (_, e) => { lock (_output) _output.AppendLine(e.Data); };
        _process.BeginOutputReadLine();
    }

    public string Output { get { lock (_output) return _output.ToString(); } }
    public bool HasExited => _process.HasExited;
    public void Type(string line) => _process.StandardInput.WriteLine(line);
    public void CloseInput() => _process.StandardInput.Close();

    public void Dispose()
    {
        if (!_process.HasExited) _process.Kill(true);
        _process.WaitForExit();
    }
}
