using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace Muckheim
{
    // A test dummy stands in for another participant, so one person can try raids and revival
    // alone: raids count it as a target, it dies without dropping anything and stays down until
    // it is revived like a player.
    internal sealed class TestDummies : MonoBehaviour
    {
        /// <summary>
        /// The creature a dummy is made from. Not the Player prefab, so that GoldDrops and the
        /// character list tell dummies apart from players.
        /// </summary>
        private const string DummyPrefab = "Greyling";
        private const float SpawnDistance = 3f;
        private const float CheckSeconds = 1f;

        /// <summary>
        /// The marker is a bool, which the ZDO stores as an int, so the int index finds dummies.
        /// </summary>
        private static readonly int DummyHash = "muckheim_test_dummy".GetStableHashCode();
        /// <summary>
        /// Full health recorded at spawn, restored on revival when the dummy is not loaded.
        /// </summary>
        private static readonly int MaxHealthHash = "muckheim_test_dummy_max_health".GetStableHashCode();

        private float _nextCheck;

        internal static void Apply(Harmony harmony)
        {
            harmony.Patch(AccessTools.Method(typeof(Character), nameof(Character.OnDeath)),
                prefix: new HarmonyMethod(typeof(TestDummies), nameof(OnDeathPrefix)));
            harmony.Patch(AccessTools.Method(typeof(Terminal), nameof(Terminal.InitTerminal)),
                postfix: new HarmonyMethod(typeof(TestDummies), nameof(RegisterCommands)));
        }

        /// <summary>A valid ZDO carrying the dummy marker; null gives false.</summary>
        internal static bool IsDummy(ZDO zdo) => zdo != null && zdo.IsValid() && zdo.GetBool(DummyHash);

        /// <summary>Every valid dummy in the world, loaded or not, found through the ZDO index.</summary>
        internal static List<ZDO> AllParticipants()
        {
            var dummies = new List<ZDO>();
            if (ZDOMan.instance == null) return dummies;
            foreach (ZDOID id in ZDOExtraData.GetAllZDOIDsWithHash(ZDOExtraData.Type.Int, DummyHash))
            {
                ZDO zdo = ZDOMan.instance.GetZDO(id);
                if (IsDummy(zdo)) dummies.Add(zdo);
            }
            return dummies;
        }

        internal static List<ZDO> LivingParticipants() =>
            AllParticipants().Where(zdo => !zdo.GetBool(ZDOVars.s_dead)).ToList();

        /// <summary>
        /// Brings a dead dummy back with full health. False for anything that is not a dead dummy.
        /// </summary>
        internal static bool Revive(ZDO zdo)
        {
            if (!IsDummy(zdo) || !zdo.GetBool(ZDOVars.s_dead)) return false;
            // The reviving peer takes ownership, so the health it writes is the one that counts.
            zdo.SetOwner(ZDOMan.GetSessionID());
            zdo.Set(ZDOVars.s_dead, false);
            ZNetView view = ZNetScene.instance != null ? ZNetScene.instance.FindInstance(zdo) : null;
            Character character = view != null && view.IsValid() ? view.GetComponent<Character>() : null;
            if (character != null)
            {
                character.SetHealth(character.GetMaxHealth());
            }
            else
            {
                float maxHealth = zdo.GetFloat(MaxHealthHash, 0f);
                if (maxHealth > 0f) zdo.Set(ZDOVars.s_health, maxHealth);
            }
            Plugin.Log.LogInfo($"Test dummy {zdo.m_uid} is back on its feet with full health.");
            return true;
        }

        /// <summary>
        /// A dummy whose health runs out is marked dead and kept: no destruction and no drops.
        /// Returning false skips the game's death.
        /// </summary>
        private static bool OnDeathPrefix(Character __instance)
        {
            ZNetView view = __instance.GetComponent<ZNetView>();
            if (view == null || !view.IsValid()) return true;
            ZDO zdo = view.GetZDO();
            if (!IsDummy(zdo)) return true;
            // A dummy already down is not reported again.
            if (zdo.GetBool(ZDOVars.s_dead)) return false;
            zdo.Set(ZDOVars.s_dead, true);
            Plugin.Log.LogInfo($"Test dummy {zdo.m_uid} is down at {zdo.GetPosition()}; it stays until revived.");
            DeathRevival.NotifyDummyDeath(zdo);
            return false;
        }

        // Loaded dummies stand still: their AI is switched off, also after a reload.
        private void Update()
        {
            if (Time.time < _nextCheck) return;
            _nextCheck = Time.time + CheckSeconds;
            if (ZNetScene.instance == null || ZDOMan.instance == null) return;
            foreach (ZDO zdo in AllParticipants())
            {
                ZNetView view = ZNetScene.instance.FindInstance(zdo);
                if (view != null) Hold(view.gameObject);
            }
        }

        private static void Hold(GameObject dummy)
        {
            BaseAI ai = dummy.GetComponent<BaseAI>();
            if (ai == null || !ai.enabled) return;
            ai.SetHuntPlayer(false);
            ai.enabled = false;
        }

        private static void RegisterCommands()
        {
            var commands = AccessTools.Field(typeof(Terminal), "commands").GetValue(null)
                as IDictionary<string, Terminal.ConsoleCommand>;
            if (commands == null)
            {
                Plugin.Log.LogError("Terminal command registry not found; dummy was not registered.");
                return;
            }

            commands["dummy"] = new Terminal.ConsoleCommand("dummy",
                "[revive] Spawn a test dummy in front of you, or revive the nearest dead one.",
                new Terminal.ConsoleEvent(DummyCommand), true, false, false, false, false, true, null, false, false, false);

            var terminal = Object.FindFirstObjectByType<Terminal>();
            if (terminal != null)
                AccessTools.Method(typeof(Terminal), "updateCommandList").Invoke(terminal, null);
        }

        private static void DummyCommand(Terminal.ConsoleEventArgs args)
        {
            Player player = Player.m_localPlayer;
            string verb = args.Length > 1 ? args[1].ToLowerInvariant() : "";
            if (verb == "revive")
            {
                if (player == null)
                {
                    args.Context.AddString("dummy: no local player.");
                    return;
                }
                args.Context.AddString(DeathRevival.ReviveNearestDummy(player.transform.position));
                return;
            }
            if (verb != "")
            {
                args.Context.AddString("Usage: dummy | dummy revive");
                return;
            }
            if (ZNet.instance == null)
            {
                args.Context.AddString("dummy: no world is connected.");
                return;
            }
            if (!ZNet.instance.IsServer())
            {
                args.Context.AddString("dummy: test dummies are spawned by the host; run this on the server or listen host.");
                return;
            }
            if (player == null)
            {
                args.Context.AddString("dummy: no local player.");
                return;
            }
            args.Context.AddString(Spawn(player));
        }

        private static string Spawn(Player player)
        {
            GameObject prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(DummyPrefab) : null;
            if (prefab == null) return $"dummy: the {DummyPrefab} prefab was not found.";

            Vector3 position = player.transform.position + player.transform.forward * SpawnDistance;
            // Inside a dungeon the floor is the player's own; outside, the ground below.
            if (!Character.InInterior(position)) position.y = ZoneSystem.instance.GetGroundHeight(position);
            // The dummy faces the player.
            GameObject dummy = Object.Instantiate(prefab, position, Quaternion.LookRotation(-player.transform.forward));
            ZNetView view = dummy.GetComponent<ZNetView>();
            if (view == null || !view.IsValid())
            {
                Object.Destroy(dummy);
                return $"dummy: the {DummyPrefab} prefab has no network view.";
            }

            ZDO zdo = view.GetZDO();
            zdo.Set(DummyHash, true);
            // Persistent, so the dummy survives a save and reload.
            zdo.Persistent = true;
            Character character = dummy.GetComponent<Character>();
            if (character != null) zdo.Set(MaxHealthHash, character.GetMaxHealth());
            Hold(dummy);
            Plugin.Log.LogInfo($"Test dummy {zdo.m_uid} ({DummyPrefab}) spawned at {position}.");
            return $"Spawned a test dummy at {position}.";
        }
    }
}
