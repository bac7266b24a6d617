// The example host: does the mod loader's and the game's part for the plugin.
//   host server <gameDir> [--port N]                         dedicated server, headless
//   host client <gameDir> <playerName> <steamId> [--port N]  a player's game
using System;
using System.Threading;
using BepInEx;
using BepInEx.Bootstrap;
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

    /// <summary>One frame of the game, then a short sleep.</summary>
    public static void Frame()
    {
        PlayerLoop.RunFrame();
        Thread.Sleep(10);
    }
}
