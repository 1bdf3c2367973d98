/*
 * Caps the forsaken power cooldown at 420 seconds through a postfix on Player.UpdateGuardianPower.
 * If that method cannot be found, Apply logs an error and installs no patch.
 */
using HarmonyLib;

namespace Muckheim
{
    // Caps the forsaken-power re-cast cooldown: after
    // Player.UpdateGuardianPower runs, a cooldown above the cap is cut
    // down to it.
    internal static class GuardianPowerCooldown
    {
        public const float MaxCooldownSeconds = 420f;

        internal static void Apply(Harmony harmony)
        {
            var update = AccessTools.Method(typeof(Player), nameof(Player.UpdateGuardianPower));
            if (update == null)
            {
                Plugin.Log.LogError("Player.UpdateGuardianPower not found; forsaken power cooldown is NOT capped.");
                return;
            }
            harmony.Patch(original: update, postfix: new HarmonyMethod(typeof(GuardianPowerCooldown), nameof(ClampCooldown)));
            Plugin.Log.LogInfo($"Forsaken power cooldown capped at {MaxCooldownSeconds} seconds.");
        }

        private static void ClampCooldown(Player __instance)
        {
            // The cap only lowers the value: 1200 s becomes 420, while 300 s is left to count
            // down. Because the check runs after each UpdateGuardianPower call, a higher value set
            // elsewhere lasts at most until the next call.
            if (__instance.m_guardianPowerCooldown > MaxCooldownSeconds)
                __instance.m_guardianPowerCooldown = MaxCooldownSeconds;
        }
    }
}
