// Stand-in for Valheim (the game): the named world keys kept by ZoneSystem (stored lower-case like the game).
public enum GlobalKeys
{
    KeepInventory, KeepEquipped,
    defeated_eikthyr, defeated_gdking, defeated_bonemass, defeated_dragon, defeated_goblinking,
    defeated_queen, defeated_fader,
}
