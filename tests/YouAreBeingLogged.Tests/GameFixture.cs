using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using UnityEngine;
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
    public const string SteamId = "76561198000000001";
    public const string AdminSteamId = "76561198000000009";
    public readonly string ServerDir = NewGameDir();
    public readonly string ClientDir = NewGameDir();
    public readonly int Port = FreePort();
    public readonly HostProcess Server;
    /// <summary>The server's config file as its Awake wrote it, before any test edits it.</summary>
    public readonly string InitialServerConfig;
    private static DateTime _lastEdit;

    public GameFixture()
    {
        File.WriteAllText(Path.Combine(ServerDir, "adminlist.txt"), AdminSteamId + "\n");
        Server = new HostProcess("server", ServerDir, "--port", Port.ToString());
        Host.Setup(ClientDir, dedicated: false);
        Host.StartClientGame("Tester");
        Assert.True(RunUntil(() => Server.Output.Contains("Server listening"), 20));
        InitialServerConfig = File.ReadAllText(ServerConfig);
        Connect();
        RunFrames(1.2);
    }

    /// <summary>The server's log file of a player (today's entries by default).</summary>
    public string ServerLog(string steamId = SteamId, string file = null) =>
        Path.Combine(ServerDir, "BepInEx", "config", "WelriDor", "YouAreBeingLogged", steamId, file ?? DateTime.Now.ToString("dd-MM-yyyy") + ".log");

    /// <summary>The server's one chat log file, beside the player folders.</summary>
    public string ServerChatLog => Path.Combine(ServerDir, "BepInEx", "config", "WelriDor", "YouAreBeingLogged", "Chat.log");

    /// <summary>The fields the inventory snapshot and the inventory command write for an item made by Item().</summary>
    public const string NewItemFields = "{\"Quality\":1, \"Durability\":100.0, \"Crafter\":\"\", \"CrafterId\":0, \"CustomData\":{}}";

    public static string Read(string path) => File.Exists(path) ? File.ReadAllText(path) : "";

    /// <summary>Runs frames until the text stands in the server's log file of this client.</summary>
    public bool WaitForLog(string text, string path = null, double seconds = 5) => RunUntil(() => Read(path ?? ServerLog()).Contains(text), seconds);

    public void Expect(string text) => Assert.True(WaitForLog(text), "not in the server's log: " + text);

    public static ItemDrop.ItemData Item(string prefab, ItemDrop.ItemData.ItemType type = ItemDrop.ItemData.ItemType.Material, int stack = 1) =>
        new() { m_shared = { m_name = "$item_" + prefab.ToLowerInvariant(), m_itemType = type }, m_dropPrefab = new GameObject(prefab), m_stack = stack };

    /// <summary>A new local player with an empty inventory, as after a death.</summary>
    public static void Respawn()
    {
        var before = Player.m_localPlayer;
        Game.instance.RequestRespawn(0f);
        Assert.True(RunUntil(() => Player.m_localPlayer != before));
    }

    public static int Count(string text, string pattern) => Regex.Matches(text, Regex.Escape(pattern)).Count;

    /// <summary>Edits the server's config file and runs frames until the synced value reaches this client.</summary>
    public void SetServerSetting(string key, string value, Func<bool> synced)
    {
        EditConfig(ServerConfig, key, value);
        Assert.True(RunUntil(synced), $"{key} = {value} did not reach the client");
    }

    /// <summary>The client joins the server and waits until its login is logged.</summary>
    public void Connect()
    {
        var logins = Count(Read(ServerLog()), "Logged in to server");
        Host.Connect(SteamId, Port);
        Assert.True(RunUntil(() => Count(Read(ServerLog()), "Logged in to server") > logins));
    }

    /// <summary>The client leaves the server and joins it again, as a new session.</summary>
    public void Reconnect()
    {
        Host.Disconnect();
        Connect();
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

    /// <summary>A game folder whose plugin is this build with its version string replaced.</summary>
    public static string NewGameDirWithPluginVersion(string version)
    {
        var dir = NewGameDir();
        var dll = Path.Combine(dir, "BepInEx", "plugins", "YouAreBeingLogged.dll");
        var bytes = File.ReadAllBytes(dll);
        foreach (var encoding in new[] { Encoding.UTF8, Encoding.Unicode })
        {
            var (from, to) = (encoding.GetBytes("1.0.9"), encoding.GetBytes(version));
            for (var i = 0; i <= bytes.Length - from.Length; i++)
                if (bytes.AsSpan(i, from.Length).SequenceEqual(from)) to.CopyTo(bytes, i);
        }
        File.WriteAllBytes(dll, bytes);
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
        Host.Disconnect();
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
    public void CloseInput() => _process.StandardInput.Close();

    /// <summary>Waits for the process to end, running this process's frames meanwhile.</summary>
    public bool WaitForExit(double seconds = 20)
    {
        if (!GameFixture.RunUntil(() => _process.HasExited, seconds)) return false;
        _process.WaitForExit();
        return true;
    }

    public void Dispose()
    {
        if (!_process.HasExited) _process.Kill(true);
        _process.WaitForExit();
    }
}
