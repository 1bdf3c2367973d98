// Stand-in for Valheim (the game): the game's own console commands that the host needs, added by InitTerminal.
using System;
using System.Globalization;
using System.Linq;
using UnityEngine;

public abstract partial class Terminal
{
    private static void AddGameCommands()
    {
        new ConsoleCommand("help", "Shows the available commands.", args =>
        {
            foreach (ConsoleCommand command in commands.Values.Where(c => !c.IsSecret).OrderBy(c => c.Command, StringComparer.Ordinal))
                args.Context.AddString(command.Command + " - " + command.Description);
        });
        new ConsoleCommand("pos", "Prints the current player position, biome and ground height.", args =>
        {
            Player player = Player.m_localPlayer;
            if (player == null) { args.Context.AddString("No local player."); return; }
            Vector3 pos = player.transform.position;
            Heightmap.Biome biome = WorldGenerator.instance != null ? WorldGenerator.instance.GetBiome(pos) : Heightmap.Biome.None;
            args.Context.AddString(FormattableString.Invariant(
                $"Player position (X,Y,Z): ({pos.x:0.0}, {pos.y:0.0}, {pos.z:0.0}), biome: {biome}, ground height: {GroundHeightAt(pos):0.00}"));
        });
        new ConsoleCommand("goto", "[x,z] Teleports the player to the ground at x, z.", args =>
        {
            Player player = Player.m_localPlayer;
            if (player == null) { args.Context.AddString("No local player."); return; }
            if (args.Length < 3 || !TryFloat(args[1], out float x) || !TryFloat(args[2], out float z))
            {
                args.Context.AddString("Usage: goto X Z");
                return;
            }
            Vector3 target = new Vector3(x, 0f, z);
            float ground = GroundHeightAt(target);
            float water = ZoneSystem.instance != null ? ZoneSystem.instance.m_waterLevel : ground;
            target.y = Mathf.Max(ground, water);
            bool started = player.TeleportTo(target, player.transform.rotation, true);
            args.Context.AddString(started
                ? FormattableString.Invariant($"Teleporting to ({target.x:0.0}, {target.y:0.0}, {target.z:0.0})")
                : "Teleport failed.");
        }, isCheat: true);
        new ConsoleCommand("spawn", "[prefab] [amount] [level] Spawns something in front of the player.", args =>
        {
            Player player = Player.m_localPlayer;
            if (player == null) { args.Context.AddString("No local player."); return; }
            if (args.Length < 2) { args.Context.AddString("Usage: spawn PREFAB [COUNT] [LEVEL]"); return; }
            GameObject prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(args[1]) : null;
            if (prefab == null) { args.Context.AddString("Missing object " + args[1]); return; }
            int count = Math.Max(1, args.TryParameterInt(2, 1));
            int level = Math.Max(1, args.TryParameterInt(3, 1));
            Transform t = player.transform;
            for (int i = 0; i < count; i++)
            {
                Vector3 offset = count > 1 ? new Vector3(UnityEngine.Random.Range(-1f, 1f), 0f, UnityEngine.Random.Range(-1f, 1f)) : Vector3.zero;
                GameObject spawned = UnityEngine.Object.Instantiate(prefab, t.position + t.forward * 2f + offset, Quaternion.identity);
                Character character = spawned.GetComponent<Character>();
                if (character != null && level > 1) character.SetLevel(level);
            }
            args.Context.AddString("Spawning object " + prefab.name + (count > 1 ? " x" + count : "") + (level > 1 ? " level " + level : ""));
        }, isCheat: true);
        new ConsoleCommand("tame", "Tames all nearby creatures.", args =>
        {
            Player player = Player.m_localPlayer;
            if (player == null) { args.Context.AddString("No local player."); return; }
            int tamed = 0;
            // This tames every non-player Character within 20 m by calling SetTamed on it
            // directly. The game's tame command tames only the creatures in that area that have a
            // Tameable component.
            foreach (Character c in UnityEngine.Object.FindObjectsByType<Character>(FindObjectsSortMode.None))
                if (!c.IsPlayer() && Vector3.Distance(c.transform.position, player.transform.position) < 20f) { c.SetTamed(true); tamed++; }
            args.Context.AddString("Tamed " + tamed + " creatures");
        }, isCheat: true);
        new ConsoleCommand("setkey", "[name] Sets a global key.", args =>
        {
            if (args.Length < 2) { args.Context.AddString("Usage: setkey KEY"); return; }
            if (ZoneSystem.instance == null) { args.Context.AddString("No world is loaded."); return; }
            ZoneSystem.instance.SetGlobalKey(args[1]);
            args.Context.AddString("Setting global key " + args[1]);
        }, isCheat: true);
        new ConsoleCommand("skiptime", "[seconds] Skips time forward (default 240).", args =>
        {
            if (ZNet.instance == null) { args.Context.AddString("No world is loaded."); return; }
            float seconds = args.TryParameterFloat(1, 240f);
            double time = ZNet.instance.GetTimeSeconds() + seconds;
            ZNet.instance.SetNetTime(time);
            string day = EnvMan.instance != null ? EnvMan.instance.GetDay(time).ToString(CultureInfo.InvariantCulture) : "?";
            args.Context.AddString(FormattableString.Invariant($"Skipping {seconds:0}s , Day:{day}"));
        }, isCheat: true);
        new ConsoleCommand("raiseskill", "[skill] [amount] Raises a skill of the player.", args =>
        {
            Player player = Player.m_localPlayer;
            if (player == null) { args.Context.AddString("No local player."); return; }
            if (args.Length < 3 || !TryFloat(args[2], out float amount))
            {
                args.Context.AddString("Usage: raiseskill SKILL AMOUNT");
                return;
            }
            player.GetSkills().CheatRaiseSkill(args[1], amount);
        }, isCheat: true);
        new ConsoleCommand("save", "Saves the world now.", args =>
        {
            if (ZNet.instance == null || !ZNet.instance.IsServer()) { args.Context.AddString("Only the server can save the world."); return; }
            ZNet.instance.Save(true);
            args.Context.AddString("World saved.");
        });
    }

    private static bool TryFloat(string text, out float value)
    {
        return float.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out value);
    }

    /// <summary>Ground of a loaded zone, else the world generator's height.</summary>
    private static float GroundHeightAt(Vector3 position)
    {
        if (ZoneSystem.instance != null && ZoneSystem.instance.GetGroundHeight(position, out float height)) return height;
        return WorldGenerator.instance != null ? WorldGenerator.instance.GetHeight(position.x, position.z) : position.y;
    }
}
