/*
 * Sets the time to live of each status effect whose name starts with GP_ to 120 seconds. It does
 * this through a postfix on both ObjectDB.Awake and ObjectDB.CopyOtherDB, so the value is applied
 * again whenever either one runs.
 */
using HarmonyLib;

namespace Muckheim
{
    // Sets the buff duration of every forsaken power (the GP_* status
    // effects) whenever the ObjectDB is set up or copied.
    internal static class GuardianPowerDuration
    {
        public const float DurationSeconds = 120f;
        private const string GuardianPowerPrefix = "GP_";

        internal static void Apply(Harmony harmony)
        {
            var refresh = new HarmonyMethod(typeof(GuardianPowerDuration), nameof(SetDurations));
            harmony.Patch(original: AccessTools.Method(typeof(ObjectDB), nameof(ObjectDB.Awake)), postfix: refresh);
            harmony.Patch(original: AccessTools.Method(typeof(ObjectDB), nameof(ObjectDB.CopyOtherDB)), postfix: refresh);
        }

        /// <summary>
        /// Works on the ObjectDB passed to the postfix, so a database filled by CopyOtherDB gets
        /// the duration too.
        /// </summary>
        private static void SetDurations(ObjectDB __instance)
        {
            int count = 0;
            foreach (StatusEffect effect in __instance.m_StatusEffects)
            {
                // Null entries and effects without the GP_ prefix are skipped and keep their own
                // duration.
                if (effect == null || !effect.name.StartsWith(GuardianPowerPrefix)) continue;
                effect.m_ttl = DurationSeconds;
                count++;
            }
            // The log line appears only when at least one power was changed; an ObjectDB with no
            // GP_ effects stays silent.
            if (count > 0)
                Plugin.Log.LogInfo($"Forsaken power buffs last {DurationSeconds} seconds ({count} powers).");
        }
    }
}
