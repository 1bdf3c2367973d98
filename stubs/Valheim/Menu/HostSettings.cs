// Stand-in for Valheim (the game): the host's command line (the game's own -world/-name/-port/-password/+connect arguments).
public static partial class HostSettings
{
    public static string SaveRoot;
    public static string WorldName = "Muckheim";
    public static string Seed;              // null: a random seed for a new world
    public static string PlayerName = "Viking";
    public static int Port = 2456;
    public static bool Listen;              // a listen host accepts clients only when given --port
    public static string Connect;           // null, or "127.0.0.1:N" to join that server from the menu
    public static string Password;
    public static bool Server;              // dedicated server: no local player
    public static string PluginsDir;
}
