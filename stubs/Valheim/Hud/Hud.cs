// Stand-in for Valheim (the game): Hud, here the loading/black screen that fades while the player is dead or teleporting.
using UnityEngine;

public partial class Hud : MonoBehaviour
{
    private static Hud m_instance;

    public static Hud instance => m_instance;

    public CanvasGroup m_loadingScreen;
    public float m_fadeDuration = 1f;

    private void Awake()
    {
        m_instance = this;
        if (m_loadingScreen != null)
        {
            m_loadingScreen.gameObject.SetActive(true);
            m_loadingScreen.alpha = 1f;
        }
    }

    private void OnDestroy()
    {
        if (m_instance == this) m_instance = null;
    }

    private void Update()
    {
        UpdateBlackScreen(Player.m_localPlayer, Time.deltaTime);
    }

    /// <summary>
    /// Fades the loading screen in while there is no living local player (dead, teleporting,
    /// sleeping, not yet spawned or the game shutting down), and out again otherwise.
    /// </summary>
    private void UpdateBlackScreen(Player player, float dt)
    {
        if (m_loadingScreen == null) return;
        bool shuttingDown = Game.instance != null && Game.instance.IsShuttingDown();
        float step = m_fadeDuration > 0f ? dt / m_fadeDuration : 1f;
        if (player == null || player.IsDead() || player.IsTeleporting() || player.IsSleeping() || shuttingDown)
        {
            m_loadingScreen.gameObject.SetActive(true);
            m_loadingScreen.alpha = shuttingDown ? 1f : Mathf.MoveTowards(m_loadingScreen.alpha, 1f, step);
        }
        else
        {
            m_loadingScreen.alpha = Mathf.MoveTowards(m_loadingScreen.alpha, 0f, step);
            if (m_loadingScreen.alpha <= 0f) m_loadingScreen.gameObject.SetActive(false);
        }
    }

    /// <summary>How dark the screen is now: 0 when the loading screen is hidden.</summary>
    public float GetBlackScreenAlpha()
    {
        return m_loadingScreen != null && m_loadingScreen.gameObject.activeInHierarchy ? m_loadingScreen.alpha : 0f;
    }
}
