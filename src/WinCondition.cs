using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace Muckheim
{
    // The final fight: once the raid table reaches its last tier, the first living player at the
    // world's start point calls out the last tier's boss, weakened by RAID-TABLE.yaml's
    // final_fight settings. Killing it wins the run (GameRestart then says "Victory!").
    internal sealed class WinCondition : MonoBehaviour
    {
        private const float CheckSeconds = 1f;
        /// <summary>A boss prefab that cannot be spawned is tried again after this long.</summary>
        private const float RetrySeconds = 60f;
        /// <summary>The boss comes from the innermost raid ring around the starting player.</summary>
        private const float BossSearchDistance = 50f;
        private const string StartedKey = "muckheim_final_fight";
        internal const string VictoryKey = "muckheim_victory";
        private const string FightWarning = "The final fight begins!\n{0} has come for you. Defeat it to win.";
        private static readonly int FinalBossHash = "muckheim_final_boss".GetStableHashCode();

        /// <summary>The win condition is on; Plugin adds the component and patches only when set.</summary>
        internal static bool Enabled = true;

        private float _nextCheck;

        internal static void Apply(Harmony harmony)
        {
            harmony.Patch(AccessTools.Method(typeof(Character), nameof(Character.OnDeath)),
                prefix: new HarmonyMethod(typeof(WinCondition), nameof(OnDeathPrefix)));
        }

        // Server only, once a second.
        private void Update()
        {
            if (Time.time < _nextCheck) return;
            _nextCheck = Time.time + CheckSeconds;

            ZNet net = ZNet.instance;
            ZoneSystem zone = ZoneSystem.instance;
            if (net == null || !net.IsServer() || zone == null || EnvMan.instance == null
                || ZNetScene.instance == null || RaidTable.Tiers == null || RaidTable.FinalFight == null)
                return;
            // One final fight per world.
            if (zone.GetGlobalKey(StartedKey) || zone.GetGlobalKey(VictoryKey)) return;
            int lastTier = RaidTable.Tiers.Length - 1;
            if (RaidTable.ForDay(EnvMan.instance.GetDay()).TierIndex != lastTier) return;

            float radius = RaidTable.FinalFight.StartAreaRadius;
            ZDO starter = net.GetAllCharacterZDOS().FirstOrDefault(z => z.IsValid() && !z.GetBool(ZDOVars.s_dead)
                && !Character.InInterior(z.GetPosition()) && FromStart(z.GetPosition()) <= radius);
            if (starter != null) StartFinalFight(starter, RaidTable.Tiers[lastTier], radius);
        }

        /// <summary>Horizontal distance from the world's start point, the origin.</summary>
        private static float FromStart(Vector3 position) => Mathf.Sqrt(position.x * position.x + position.z * position.z);

        private void StartFinalFight(ZDO starter, RaidTable.Tier tier, float radius)
        {
            GameObject boss = NightRaids.Spawn(tier.Boss, tier.BossLevel, starter.GetPosition(),
                NightRaids.SpawnSurface.Land, BossSearchDistance);
            if (boss == null)
            {
                Plugin.Log.LogWarning($"Final fight: could not spawn {tier.Boss}; trying again in {RetrySeconds:0} s.");
                _nextCheck = Time.time + RetrySeconds;
                return;
            }

            KeepInStartArea(boss, radius);
            Character character = boss.GetComponent<Character>();
            string health = ".";
            if (character != null)
            {
                float max = character.GetMaxHealth(), weakened = max * RaidTable.FinalFight.BossHealthMultiplier;
                character.SetHealth(weakened);
                health = $" with {weakened:0} of {max:0} health.";
            }
            ZNetView view = boss.GetComponent<ZNetView>();
            if (view != null && view.IsValid())
            {
                ZDO zdo = view.GetZDO();
                zdo.Set(FinalBossHash, true);
                zdo.Persistent = true;
            }

            ZoneSystem.instance.SetGlobalKey(StartedKey);
            string name = character != null && Localization.instance != null
                ? Localization.instance.Localize(character.m_name) : tier.Boss;
            NightRaids.BroadcastRaidWarning(string.Format(FightWarning, name));
            Plugin.Log.LogInfo($"Final fight started by player {starter.m_uid}: {tier.Boss} (level {tier.BossLevel}) at {boss.transform.position}{health}");
        }

        /// <summary>
        /// The raid rings reach past a small start area, so a boss that landed outside it is moved
        /// in along the line to the start point, onto the ground.
        /// </summary>
        private static void KeepInStartArea(GameObject boss, float radius)
        {
            Vector3 position = boss.transform.position;
            float distance = FromStart(position);
            if (distance <= radius) return;
            float scale = radius * 0.9f / distance;
            position.x *= scale;
            position.z *= scale;
            position.y = Mathf.Max(NightRaids.GroundHeight(position), ZoneSystem.instance.m_waterLevel) + 0.5f;
            boss.transform.position = position;
        }

        /// <summary>The final boss's death wins the run; the key is kept with the world.</summary>
        private static void OnDeathPrefix(Character __instance)
        {
            ZNetView view = __instance.GetComponent<ZNetView>();
            if (view == null || !view.IsValid() || !view.GetZDO().GetBool(FinalBossHash)) return;
            ZoneSystem zone = ZoneSystem.instance;
            if (zone == null || zone.GetGlobalKey(VictoryKey)) return;
            zone.SetGlobalKey(VictoryKey);
            Plugin.Log.LogInfo("Final fight: the final boss has fallen. Victory!");
        }
    }
}
