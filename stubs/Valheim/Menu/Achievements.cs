// Stand-in for Valheim (the game): platform achievements and stats, recorded in memory and logged (no Steam here).
using System.Collections.Generic;

public partial class Achievements
{
    static readonly HashSet<string> s_unlocked = new HashSet<string>();
    static readonly Dictionary<string, float> s_stats = new Dictionary<string, float>();

    public static void AchievementEvent(string id)
    {
        if (string.IsNullOrEmpty(id)) return;
        if (s_unlocked.Add(id)) ZLog.Log("Achievement unlocked: " + id);
    }

    public static void AchievementStatIncrementEvent(string stat, int amount = 1)
    {
        s_stats.TryGetValue(stat, out float value);
        AchievementStatSetEvent(stat, value + amount);
    }

    public static void AchievementStatSetEvent(string stat, float value)
    {
        s_stats[stat] = value;
        ZLog.Log("Achievement stat " + stat + " = " + value);
    }
}
