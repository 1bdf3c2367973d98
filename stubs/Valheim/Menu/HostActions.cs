// Stand-in for Valheim (the game): the host's input — a player's keyboard and mouse as text lines.
using System;
using System.Collections.Generic;
using UnityEngine;

public static partial class HostActions
{
    public static Dictionary<string, Action<string[]>> Actions = new Dictionary<string, Action<string[]>>();

    static HostActions()
    {
        RegisterMenuActions();       // GameBoot.cs: /start, /join, /logout, /quit, /wait
        RegisterHudActions();        // HudPrefabs.cs: /screen
        RegisterCharacterActions();  // CharacterActions.cs: /hurt, /skills, /power, /attack
        RegisterItemActions();       // ItemActions.cs: /look, /interact, /remove, /inventory, /inspect
    }

    // A line starting with '/' is a host action; any other line goes to the game's console.
    public static void Handle(string line)
    {
        if (line == null) return;
        line = line.Trim();
        if (line.Length == 0) return;
        if (line.StartsWith("/"))
        {
            string[] parts = line.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
            string[] args = new string[parts.Length - 1];
            Array.Copy(parts, 1, args, 0, args.Length);
            if (Actions.TryGetValue(parts[0], out Action<string[]> action))
            {
                try { action(args); }
                catch (Exception e) { Say(parts[0] + " failed: " + e.Message); }
            }
            else
            {
                Say("Unknown action " + parts[0] + " (known: " + string.Join(", ", Actions.Keys) + ")");
            }
            return;
        }
        if (global::Console.instance != null) global::Console.instance.TryRunCommand(line);
        else Say("[Console] no console");
    }

    public static void Say(string text)
    {
        EngineLoop.Output?.Invoke(text);
    }

    static partial void RegisterMenuActions();
    static partial void RegisterHudActions();
    static partial void RegisterCharacterActions();
    static partial void RegisterItemActions();
}
