// Stand-in for Valheim (the game): Version, the game's version string (Recipes' dump header prints it).
public static partial class Version
{
    public static int m_major = 0;
    public static int m_minor = 220;
    public static int m_patch = 5;

    public static string GetVersionString(bool includeMercurialHash = false) => m_major + "." + m_minor + "." + m_patch;
}
