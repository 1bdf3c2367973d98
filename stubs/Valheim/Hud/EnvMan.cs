// Stand-in for Valheim (the game): EnvMan, the day/night cycle computed from the network time.
using UnityEngine;

public partial class EnvMan : MonoBehaviour
{
    private static EnvMan s_instance;

    public static EnvMan instance => s_instance;

    /// <summary>The game's day length before the plug-in's Awake postfix changes it.</summary>
    public long m_dayLengthSec = 1800L;

    private double m_totalSeconds;
    private bool m_skipTime;
    private double m_skipToTime;
    private double m_timeSkipSpeed = 1.0;

    private void Awake()
    {
        s_instance = this;
        m_skipTime = false;
        m_totalSeconds = ZNet.instance != null ? ZNet.instance.GetTimeSeconds() : 0.0;
    }

    private void OnDestroy()
    {
        if (s_instance == this) s_instance = null;
    }

    private void Update()
    {
        if (ZNet.instance == null) return;
        UpdateTimeSkip(Time.deltaTime);
        m_totalSeconds = ZNet.instance.GetTimeSeconds();
    }

    // A morning skip runs the clock forward over about twelve seconds, on the server.
    private void UpdateTimeSkip(float dt)
    {
        if (!m_skipTime || !ZNet.instance.IsServer()) return;
        double time = ZNet.instance.GetTimeSeconds() + dt * m_timeSkipSpeed;
        if (time >= m_skipToTime)
        {
            time = m_skipToTime;
            m_skipTime = false;
        }
        ZNet.instance.SetNetTime(time);
    }

    private double CurrentTime()
    {
        return ZNet.instance != null ? ZNet.instance.GetTimeSeconds() : m_totalSeconds;
    }

    public static bool IsNight()
    {
        if (s_instance == null) return false;
        float fraction = s_instance.GetDayFraction();
        return fraction < 0.25f || fraction > 0.75f;
    }

    public int GetDay()
    {
        return GetDay(CurrentTime());
    }

    public int GetDay(double time)
    {
        return (int)(time / m_dayLengthSec);
    }

    /// <summary>
    /// Time of day as the game shows it: 0.25 is sunrise and 0.75 sunset. The clock's fraction
    /// 0.15..0.85 of a day is daylight; the night is the rest, so it passes faster.
    /// </summary>
    public float GetDayFraction()
    {
        double time = CurrentTime();
        float raw = (float)(time % m_dayLengthSec / m_dayLengthSec);
        if (raw < 0f) raw += 1f;
        return RescaleDayFraction(raw);
    }

    private static float RescaleDayFraction(float fraction)
    {
        if (fraction >= 0.15f && fraction <= 0.85f) return 0.25f + (fraction - 0.15f) / 0.7f * 0.5f;
        if (fraction < 0.15f) return fraction / 0.15f * 0.25f;
        return 0.75f + (fraction - 0.85f) / 0.15f * 0.25f;
    }

    public bool IsTimeSkipping()
    {
        return m_skipTime;
    }

    // When everyone sleeps, the night is skipped to the next morning.
    public void SkipToMorning()
    {
        double now = ZNet.instance.GetTimeSeconds();
        int day = GetDay(now - m_dayLengthSec * 0.15);
        double morning = (day + 1) * (double)m_dayLengthSec + m_dayLengthSec * 0.15;
        m_skipTime = true;
        m_skipToTime = morning;
        m_timeSkipSpeed = (morning - now) / 12.0;
        ZLog.Log("Skipping time to morning of day " + (day + 1));
    }
}
