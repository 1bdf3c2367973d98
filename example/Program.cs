// The host: stands in for the game's executable. It starts the stand-in game, lets BepInEx's
// Chainloader load every plug-in from its plugins folder, then runs the game's frames and hands
// each line of standard input to the game, as a player's keyboard and mouse would.
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Threading;
using BepInEx.Bootstrap;
using UnityEngine;
using UnityEngine.SceneManagement;

internal static class Program
{
    private static int Main(string[] args)
    {
        HostSettings.PluginsDir = Path.Combine(AppContext.BaseDirectory, "plugins");
        for (int i = 0; i < args.Length; i++)
        {
            string value = i + 1 < args.Length ? args[i + 1] : null;
            switch (args[i])
            {
                case "--server": HostSettings.Server = true; continue;
                case "--world": HostSettings.WorldName = value; break;
                case "--seed": HostSettings.Seed = value; break;
                case "--name": HostSettings.PlayerName = value; break;
                case "--save": HostSettings.SaveRoot = Path.GetFullPath(value); break;
                case "--port": HostSettings.Port = int.Parse(value); HostSettings.Listen = true; break;
                case "--connect": HostSettings.Connect = value; break;
                case "--password": HostSettings.Password = value; break;
                case "--plugins": HostSettings.PluginsDir = Path.GetFullPath(value); break;
                case "--savedir": Utils.SetSaveDataPath(value); break; // the game's -savedir option
                default:
                    System.Console.Error.WriteLine("Unknown argument " + args[i]);
                    return 2;
            }
            i++;
        }
        HostSettings.SaveRoot ??= Path.Combine(AppContext.BaseDirectory, "save");
        Directory.CreateDirectory(HostSettings.SaveRoot);
        GameBoot.Boot();
        Directory.CreateDirectory(HostSettings.PluginsDir);
        Chainloader.Initialize(HostSettings.PluginsDir);
        SceneManager.LoadScene("start");
        // A plug-in that quit the game while the menu woke (a failed check) gets no frame.
        if (!EngineLoop.QuitRequested) EngineLoop.Frame();

        // Standard input is read on its own thread, so that a networked session keeps running its
        // frames in real time while nobody types (peers talk over TCP in real time).
        var lines = new BlockingCollection<string>();
        new Thread(() =>
        {
            string read;
            while ((read = System.Console.In.ReadLine()) != null) lines.Add(read);
            lines.CompleteAdding();
        }) { IsBackground = true }.Start();

        while (!EngineLoop.QuitRequested)
        {
            string line;
            if (ZNet.IsNetworkActive())
            {
                if (!lines.TryTake(out line, (int)(EngineLoop.FrameStep * 1000)))
                {
                    if (lines.IsCompleted) break;
                    EngineLoop.Frame();
                    continue;
                }
            }
            else if (!lines.TryTake(out line, Timeout.Infinite)) break;
            line = line.Trim();
            if (line.Length == 0) continue;
            HostActions.Handle(line);
            EngineLoop.Frame();
        }
        if (!EngineLoop.QuitRequested) Application.Quit();
        return 0;
    }
}
