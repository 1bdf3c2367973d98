// Stand-in for Valheim (the game): the named world keys kept by ZoneSystem (stored lower-case like the game).
public enum GlobalKeys
{
    PlayerDamage, EnemyDamage, WorldLevel, EventRate, ResourceRate, StaminaRate, MoveStaminaRate,
    StaminaRegenRate, SkillGainRate, SkillReductionRate, EnemySpeedSize, EnemyLevelUpRate, PlayerEvents,
    Fire, DeathKeepEquip, DeathDeleteItems, DeathDeleteUnequipped, DeathSkillsReset, KeepInventory, KeepEquipped,
    NoBuildCost, NoCraftCost, AllPiecesUnlocked, NoWorkbench, AllRecipesUnlocked, PassiveMobs, NoMap,
    NoPortals, NoBossPortals, DungeonBuild, TeleportAll,
    defeated_eikthyr, defeated_gdking, defeated_bonemass, defeated_dragon, defeated_goblinking,
    defeated_queen, defeated_fader, defeated_serpent, KilledTroll, killed_surtling, KilledBat,
    Count,
}
