// The example host: does the mod loader's and the game's part for the plugin.
//   host server <gameDir> [--port N]                         dedicated server, headless
//   host client <gameDir> <playerName> <steamId> [--port N]  a player's game
using System;
using System.Collections.Concurrent;
using System.Threading;
using BepInEx;
using BepInEx.Bootstrap;
using Steamworks;
using UnityEngine;
using UnityEngine.Rendering;

public static class Host
{
    public const int DefaultPort = 2456;

    public static int Main(string[] args)
    {
        var port = DefaultPort;
        var portIndex = Array.IndexOf(args, "--port");
        if (portIndex >= 0 && portIndex + 1 < args.Length) port = int.Parse(args[portIndex + 1]);
        if (args.Length >= 2 && args[0] == "server")
        {
            Setup(args[1], dedicated: true);
            StartServer(port);
            while (true) Frame();
        }
        if (args.Length >= 4 && args[0] == "client")
        {
            Setup(args[1], dedicated: false);
            StartClientGame(args[2]);
            Connect(args[3], port);
            return RunClient();
        }
        System.Console.Error.WriteLine("usage: host server <gameDir> [--port N] | host client <gameDir> <playerName> <steamId> [--port N]");
        return 2;
    }

    /// <summary>
    /// The mod loader's start: the paths of the game folder, the graphics device (Null on a
    /// dedicated server), then the plugins in BepInEx/plugins.
    /// </summary>
    public static void Setup(string gameDir, bool dedicated)
    {
        Paths.SetPaths(gameDir);
        SystemInfo.graphicsDeviceType = dedicated ? GraphicsDeviceType.Null : GraphicsDeviceType.Vulkan;
        Chainloader.Start();
    }

    /// <summary>The dedicated server's world: its network and scene.</summary>
    public static void StartServer(int port)
    {
        var world = new GameObject("_GameMain");
        world.AddComponent<EnvMan>();
        world.AddComponent<ZNet>().StartServer(port, Paths.GameRootPath);
        world.AddComponent<ZNetScene>();
    }

    /// <summary>A player's game before it connects: the menu, the HUD, chat and console.</summary>
    public static void StartClientGame(string playerName)
    {
        var menu = new GameObject("_Menu");
        menu.AddComponent<FejdStartup>();
        var world = new GameObject("_GameMain");
        world.AddComponent<EnvMan>();
        world.AddComponent<Game>().m_playerName = playerName;
        world.AddComponent<InventoryGui>();
        world.AddComponent<MessageHud>();
        world.AddComponent<GameCamera>();
        world.AddComponent<Chat>();
        world.AddComponent<global::Console>();
    }

    /// <summary>
    /// Joins the server on 127.0.0.1 as the user with this SteamID and opens the console and chat;
    /// the player spawns once the server accepts the connection.
    /// </summary>
    public static void Connect(string steamId, int port)
    {
        SteamUser.SteamID = new CSteamID(ulong.Parse(steamId));
        var network = new GameObject("_Network");
        network.AddComponent<ZNet>().Connect("127.0.0.1", port);
        network.AddComponent<ZNetScene>();
        Terminal.InitTerminal();
    }

    /// <summary>Leaves the server: ZNet shuts down and its objects go.</summary>
    public static void Disconnect()
    {
        ZNet.instance.Shutdown();
        UnityEngine.Object.Destroy(ZNet.instance.gameObject);
    }

    /// <summary>A line typed by the player: into the console after "console ", else into the chat.</summary>
    public static void Type(string line)
    {
        if (line.StartsWith("console "))
        {
            global::Console.instance.TryRunCommand(line["console ".Length..]);
            return;
        }
        Chat.instance.m_input.text = line;
        Chat.instance.InputText();
    }

    /// <summary>
    /// Types each line of standard input; at its end leaves the server and exits. A connect error
    /// ends the client with the panel's text.
    /// </summary>
    private static int RunClient()
    {
        var lines = new BlockingCollection<string>();
        new Thread(() =>
        {
            while (System.Console.ReadLine() is { } line) lines.Add(line);
            lines.CompleteAdding();
        }) { IsBackground = true }.Start();
        while (true)
        {
            Frame();
            if (FejdStartup.instance.m_connectionFailedPanel.activeSelf)
            {
                System.Console.WriteLine("Connection failed: " + FejdStartup.instance.m_connectionFailedError.text);
                return 1;
            }
            if (Player.m_localPlayer == null) continue;
            while (lines.TryTake(out var line)) Type(line);
            if (lines.IsCompleted)
            {
                Disconnect();
                return 0;
            }
        }
    }

    /// <summary>One frame of the game, then a short sleep.</summary>
    public static void Frame()
    {
        PlayerLoop.RunFrame();
        Thread.Sleep(10);
    }
}
