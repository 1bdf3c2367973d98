// Stand-in for Valheim (the game): platform achievements and stats, recorded in memory (no Steam here).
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
        s_stats[stat] = value + amount;
    }

    public static void AchievementStatSetEvent(string stat, float value)
    {
        s_stats[stat] = value;
    }

    public static bool IsUnlocked(string id) => s_unlocked.Contains(id);

    public static float GetStat(string stat) => s_stats.TryGetValue(stat, out float value) ? value : 0f;
}
