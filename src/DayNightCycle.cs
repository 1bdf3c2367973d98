/*
 * Shortens the in-game day by patching two startup methods with Harmony. A postfix on EnvMan.Awake
 * sets the day length to 480 seconds, and a prefix on ZNet.Awake rescales a server's network time
 * by 480/1800. If either method cannot be found, neither patch is applied and an error is logged.
 */
using HarmonyLib;

namespace Muckheim;

internal static class DayNightCycle
{
    public const long DayLengthSeconds = 480L;
    private const long PreviousDayLengthSeconds = 1800L;

    public static void Apply(Harmony harmony)
    {
        var awake = AccessTools.Method(typeof(EnvMan), "Awake");
        var netAwake = AccessTools.Method(typeof(ZNet), "Awake");

        if (awake == null || netAwake == null)
        {
            Plugin.Log.LogError("Day/night initialization methods not found; custom day/night cycle is NOT active.");
            return;
        }

        harmony.Patch(awake,
            postfix: new HarmonyMethod(typeof(DayNightCycle), nameof(InitializeEnvironment)));

        harmony.Patch(netAwake,
            prefix: new HarmonyMethod(typeof(DayNightCycle), nameof(InitializeNetworkTime)));

        Plugin.Log.LogInfo($"Day/night cycle uses a {DayLengthSeconds}-second day and normal network time.");
    }

    /// <summary>Vanilla initializes m_dayLengthSec from the old 1800-second default here.</summary>
    static void InitializeEnvironment(EnvMan __instance)
    {
        __instance.m_dayLengthSec = DayLengthSeconds;
    }

    /// <summary>Rescales the server's network time from the old day length to the new one before ZNet.Awake.</summary>
    static void InitializeNetworkTime(ZNet __instance)
    {
        if (__instance.IsServer())
            __instance.SetNetTime(__instance.GetTimeSeconds() * DayLengthSeconds / PreviousDayLengthSeconds);
    }
}
