// Stand-in for Valheim (the game): Console, the in-game console the host's input lines go to.
public partial class Console : Terminal
{
    private static Console m_instance;

    public static Console instance => m_instance;

    protected override void Awake()
    {
        m_instance = this;
        base.Awake();
    }

    private void OnDestroy()
    {
        if (m_instance == this) m_instance = null;
    }
}
