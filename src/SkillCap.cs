using System.Collections.Generic;
using System.Reflection.Emit;
using HarmonyLib;
using UnityEngine;

namespace Muckheim
{
    /// <summary>
    /// Skills above 100. The level cap is a constant in Raise, GetLevelPercentage and CheatRaiseSkill; each is
    /// replaced by the configured cap. GetSkillFactor (level/100) is bounded by the cap instead of 1, and the two
    /// random-roll helpers scale their results by the factor once it passes 1.
    /// </summary>
    internal static class SkillCap
    {
        internal static void Apply(Harmony harmony)
        {
            var replace = new HarmonyMethod(typeof(SkillCap), nameof(ReplaceLevelCap));
            foreach (var method in new[] { AccessTools.Method(typeof(Skills.Skill), "Raise"), AccessTools.Method(typeof(Skills.Skill), "GetLevelPercentage"), AccessTools.Method(typeof(Skills), "CheatRaiseSkill") })
                harmony.Patch(method, transpiler: replace);
            harmony.Patch(AccessTools.Method(typeof(Skills), "GetSkillFactor"),
                prefix: new HarmonyMethod(typeof(SkillCap), nameof(GetSkillFactorPrefix)));
            harmony.Patch(AccessTools.Method(typeof(Skills), "GetRandomSkillFactor"),
                postfix: new HarmonyMethod(typeof(SkillCap), nameof(GetRandomSkillFactorPostfix)));
            harmony.Patch(AccessTools.Method(typeof(Skills), "GetRandomSkillRange"),
                postfix: new HarmonyMethod(typeof(SkillCap), nameof(GetRandomSkillRangePostfix)));
        }

        /// <summary>
        /// Reads the current cap on every call, so a cap received from the server takes effect
        /// without patching again.
        /// </summary>
        internal static float Cap() => BuffChestTable.SkillCap;

        /// <summary>Every `ldc.r4 100` in the method becomes a call to Cap; a method without one is logged, since
        /// that path then stays capped at 100.</summary>
        private static IEnumerable<CodeInstruction> ReplaceLevelCap(IEnumerable<CodeInstruction> instructions, System.Reflection.MethodBase __originalMethod)
        {
            int replaced = 0;
            foreach (var instruction in instructions)
            {
                // Only a float constant of exactly 100 is matched; integer or other constants are
                // left alone.
                if (instruction.opcode == OpCodes.Ldc_R4 && instruction.operand is float f && f == 100f)
                {
                    // The call pushes a float just as ldc.r4 did, so the stack is unchanged.
                    // Labels survive because the instruction object is reused.
                    instruction.opcode = OpCodes.Call;
                    instruction.operand = AccessTools.Method(typeof(SkillCap), nameof(Cap));
                    replaced++;
                }
                yield return instruction;
            }
            if (replaced == 0)
                Plugin.Log.LogError("Skill cap: no level-100 constant found in " + __originalMethod.DeclaringType?.Name + "." + __originalMethod.Name + "; that path stays capped at 100.");
        }

        /// <summary>
        /// Example with a cap of 150: level 120 gives 1.2, level 200 gives 1.5, and a negative
        /// level gives 0.
        /// </summary>
        private static float Factor(float level) => Mathf.Clamp(level / 100f, 0f, BuffChestTable.SkillCap / 100f);

        private static bool GetSkillFactorPrefix(Skills __instance, Skills.SkillType skillType, ref float __result)
        {
            // Replaces the original entirely; SkillType.None always gives 0.
            __result = skillType == Skills.SkillType.None ? 0f : Factor(__instance.GetSkillLevel(skillType));
            return false;
        }

        /// <summary>Above the old cap the random factor grows with the skill factor.</summary>
        private static void GetRandomSkillFactorPostfix(Skills __instance, Skills.SkillType skillType, ref float __result)
        {
            var f = __instance.GetSkillFactor(skillType);
            // Only factors above 1 scale the result, so levels up to 100 keep vanilla rolls.
            // Example: factor 1.2 gives 1.2 times the roll.
            if (f > 1f) __result *= f;
        }

        /// <summary>Above the old cap both ends of the random range grow with the skill factor.</summary>
        private static void GetRandomSkillRangePostfix(Skills __instance, Skills.SkillType skillType, ref float min, ref float max)
        {
            var f = __instance.GetSkillFactor(skillType);
            if (f > 1f) { min *= f; max *= f; }
        }
    }
}
