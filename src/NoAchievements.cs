using HarmonyLib;

namespace Muckheim
{
    /// <summary>
    /// Disables achievement unlocks by skipping the Achievements entry points: AchievementEvent
    /// and the static stat increment/set events. Also marks the game as modded.
    /// </summary>
    internal static class NoAchievements
    {
        internal static void Apply(Harmony harmony)
        {
            // Flags the session as modded.
            Game.isModded = true;

            var skip = new HarmonyMethod(typeof(NoAchievements), nameof(Skip));
            harmony.Patch(AccessTools.Method(typeof(Achievements), nameof(Achievements.AchievementEvent)), prefix: skip);

            // Starts at 1 to count the AchievementEvent patch above.
            int patched = 1;
            // Matched by name, so every static overload of the two stat events gets patched.
            foreach (var method in AccessTools.GetDeclaredMethods(typeof(Achievements)))
            {
                if (!method.IsStatic) continue;
                if (method.Name != "AchievementStatIncrementEvent" && method.Name != "AchievementStatSetEvent") continue;

                harmony.Patch(method, prefix: skip);
                patched++;
            }

            Plugin.Log.LogInfo($"Achievements disabled ({patched} methods patched).");
        }

        /// <summary>
        /// A Harmony prefix returning false skips the original method.
        /// </summary>
        private static bool Skip() => false;
    }
}
