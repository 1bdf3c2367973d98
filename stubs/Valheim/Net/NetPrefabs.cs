// Stand-in for Valheim (the game): the network manager prefabs "_ZNet" and "_ZNetScene" (instantiated by the main scene).
public static partial class GamePrefabs
{
    static partial void BuildNet()
    {
        Create("_ZNet").AddComponent<ZNet>();
        Create("_ZNetScene").AddComponent<ZNetScene>();
    }
}
