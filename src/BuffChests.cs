/*
 * Turns ordinary containers into locked reward chests by storing a tier in each chest's ZDO. While
 * that tier is set, Harmony patches replace the container's hover text and interaction and block
 * damage, removal and destruction. Opening is a handshake between peers: the local player pays
 * coins and records a pending claim, then asks the chest's owner. The owner clears the tier if it
 * still matches and answers with the tier it accepted, and the paying client then either refunds
 * the coins or raises one skill. Chest positions for the whole world are planned once per terrain
 * layout from the world seed and instantiated as each zone generates. A console command spawns,
 * opens or hits chests or adds coins, and clients forward spawn requests to the server.
 */
using System.Collections;
using System.Reflection;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using BepInEx.Bootstrap;
using HarmonyLib;
using UnityEngine;

namespace Muckheim
{
    // Locked reward chests that a player pays coins to open once. Patches the vanilla Container
    // rather than adding a prefab.
    internal static class BuffChests
    {
        /// <summary>
        /// ZDO field holding the chest tier: 1 to Tiers.Length means locked, and 0 or any
        /// out-of-range value means not a locked buff chest.
        /// </summary>
        private const string TierKey = "muckheim_buffchest_tier";
        /// <summary>
        /// Set once a claim succeeds, so DamagePrefix knows an unlocked chest should break on its
        /// first hit.
        /// </summary>
        private const string OpenedKey = "muckheim_buffchest_opened";
        /// <summary>
        /// Hashed once with the game's stable hash so every peer reads and writes the same ZDO
        /// fields.
        /// </summary>
        private static readonly int TierHash = TierKey.GetStableHashCode();
        private static readonly int OpenedHash = OpenedKey.GetStableHashCode();

        /// <summary>
        /// Claim and Result are routed through each chest's ZNetView; SpawnRequest and
        /// SpawnResponse go over each peer's ZRpc connection.
        /// </summary>
        private const string ClaimRpc = "MuckheimBuffChestClaim";
        private const string ResultRpc = "MuckheimBuffChestResult";
        private const string SpawnRequestRpc = "MuckheimBuffChestSpawnRequest";
        private const string SpawnResponseRpc = "MuckheimBuffChestSpawnResponse";

        private const string CoinsPrefab = "Coins";
        /// <summary>
        /// A claim with no answer after this many seconds is treated as lost and refunded on the
        /// next open attempt.
        /// </summary>
        private const float ClaimTimeoutSeconds = 10f;
        /// <summary>
        /// Radius in metres for the open and hit command targets; the command messages state it as
        /// 10 m.
        /// </summary>
        private const float CommandRange = 10f;
        /// <summary>
        /// Random samples tried per chest in each placement pass, so with three passes a chest can
        /// use up to 18000 samples before it is left unplaced.
        /// </summary>
        private const int AttemptsPerChest = 6000;

        /// <summary>
        /// World plan keyed by zone; _planLayout is the layout it was built from, compared by
        /// reference to detect a new world.
        /// </summary>
        private static Dictionary<Vector2s, List<PlannedChest>> _plan;
        private static TerrainGenerator _planLayout;
        /// <summary>
        /// Makes the "zone generated before locations" warning log only once.
        /// </summary>
        private static bool _warnedLocations;

        /// <summary>
        /// Accessor for Container's private network view; every read of chest state goes through
        /// it.
        /// </summary>
        private static readonly AccessTools.FieldRef<Container, ZNetView> ContainerView =
            AccessTools.FieldRefAccess<Container, ZNetView>("m_nview");

        /// <summary>
        /// Delegate to the private Skills.GetSkill so Grant can write a skill's level directly.
        /// </summary>
        private static readonly System.Func<Skills, Skills.SkillType, Skills.Skill> GetSkill =
            AccessTools.MethodDelegate<System.Func<Skills, Skills.SkillType, Skills.Skill>>(
                AccessTools.Method(typeof(Skills), "GetSkill"));

        /// <summary>
        /// Client-side claims in flight, keyed by chest ZDO id. An entry means coins were already
        /// taken and no final answer has arrived; there is at most one per chest.
        /// </summary>
        private static readonly Dictionary<ZDOID, PendingClaim> Pending =
            new Dictionary<ZDOID, PendingClaim>();

        /// <summary>
        /// Must run once at startup with the plugin's Harmony instance; every behaviour in this
        /// class depends on these patches.
        /// </summary>
        internal static void Apply(Harmony harmony)
        {
            harmony.Patch(AccessTools.Method(typeof(Container), "Awake"),
                postfix: new HarmonyMethod(typeof(BuffChests), nameof(ContainerAwakePostfix)));
            harmony.Patch(AccessTools.Method(typeof(Container), nameof(Container.GetHoverText)),
                prefix: new HarmonyMethod(typeof(BuffChests), nameof(GetHoverTextPrefix)));
            harmony.Patch(AccessTools.Method(typeof(Container), nameof(Container.Interact)),
                prefix: new HarmonyMethod(typeof(BuffChests), nameof(InteractPrefix)));

            harmony.Patch(AccessTools.Method(typeof(ZoneSystem), "PlaceZoneCtrl"),
                postfix: new HarmonyMethod(typeof(BuffChests), nameof(PlaceZoneCtrlPostfix)));
            harmony.Patch(AccessTools.Method(typeof(Terminal), "InitTerminal"),
                postfix: new HarmonyMethod(typeof(BuffChests), nameof(RegisterCommands)));
            harmony.Patch(AccessTools.Method(typeof(ZNet), nameof(ZNet.OnNewConnection)),
                postfix: new HarmonyMethod(typeof(BuffChests), nameof(RegisterSpawnRpc)));

            // One handler serves Remove and both Destroy methods, because it takes the instance as
            // Component and so fits both WearNTear and Destructible.
            var suppressWhileLocked = new HarmonyMethod(typeof(BuffChests), nameof(BlockWhileLocked));
            var blockDamage = new HarmonyMethod(typeof(BuffChests), nameof(DamagePrefix));
            // ApplyDamage returns a bool, so it needs its own prefix that can set the result while
            // skipping the original.
            harmony.Patch(AccessTools.Method(typeof(WearNTear), nameof(WearNTear.ApplyDamage)),
                prefix: new HarmonyMethod(typeof(BuffChests), nameof(BlockApplyDamageWhileLocked)));
            harmony.Patch(AccessTools.Method(typeof(WearNTear), nameof(WearNTear.Remove)),
                prefix: suppressWhileLocked);
            harmony.Patch(AccessTools.Method(typeof(WearNTear), nameof(WearNTear.Destroy)),
                prefix: suppressWhileLocked);
            // RPC_Damage on both types goes to DamagePrefix, which blocks locked chests and breaks
            // opened ones.
            harmony.Patch(AccessTools.Method(typeof(WearNTear), "RPC_Damage"),
                prefix: blockDamage);
            harmony.Patch(AccessTools.Method(typeof(Destructible), "RPC_Damage"),
                prefix: blockDamage);
            harmony.Patch(AccessTools.Method(typeof(Destructible), nameof(Destructible.Destroy)),
                prefix: suppressWhileLocked);
        }

        // While the chest is still locked there is nothing to react to, so the
        // whole call is skipped.
        private static bool IsLockedChest(Component component)
        {
            // A piece without a Container on the same GameObject is never treated as a chest.
            var container = component.GetComponent<Container>();
            return container != null && LockedTier(container) > 0;
        }

        /// <summary>
        /// Returning false skips the original Remove or Destroy, so a locked chest cannot be
        /// deconstructed or destroyed; the original method is used only for the log.
        /// </summary>
        private static bool BlockWhileLocked(Component __instance, MethodBase __originalMethod)
        {
            if (IsLockedChest(__instance))
            {
                Plugin.Log.LogInfo($"Buff chest: blocked {__originalMethod.DeclaringType?.Name}.{__originalMethod.Name} on a locked chest.");
                return false;
            }
            return true;
        }

        /// <summary>
        /// Runs before the damage RPC. It blocks locked chests, lets non-chests and unopened
        /// containers through, and makes an opened chest break on one hit.
        /// </summary>
        private static bool DamagePrefix(Component __instance, HitData hit)
        {
            var container = __instance.GetComponent<Container>();
            if (container == null) return true;
            if (LockedTier(container) > 0)
            {
                Plugin.Log.LogInfo($"Buff chest: blocked {__instance.GetType().Name}.RPC_Damage on a locked chest.");
                return false;
            }

            // The one-hit break runs only on the owner of an opened chest, for a real positive
            // hit. HandleClaim sets health to 1 when it opens the chest, so health at or below
            // zero means the chest is already broken and vanilla handling is left to run.
            var nview = ContainerView(container);
            if (nview == null || !nview.IsValid() || !nview.IsOwner()
                || !nview.GetZDO().GetBool(OpenedHash)
                || hit == null || hit.GetTotalDamage() <= 0f
                || nview.GetZDO().GetFloat(ZDOVars.s_health, 1f) <= 0f)
                return true;

            // Any hit on an opened chest breaks it outright.
            Plugin.Log.LogInfo("Buff chest: an opened chest was hit and broke.");
            // An opened chest has tier 0, so BlockApplyDamageWhileLocked lets this maximal
            // ApplyDamage through. Returning false then skips the original RPC_Damage so the hit
            // is not applied a second time.
            if (__instance is WearNTear wearNTear)
                wearNTear.ApplyDamage(float.MaxValue, hit);
            else
                ((Destructible)__instance).Destroy(hit);
            return false;
        }

        /// <summary>
        /// Setting the result to false reports that no damage was applied when the original is
        /// skipped for a locked chest.
        /// </summary>
        private static bool BlockApplyDamageWhileLocked(WearNTear __instance, ref bool __result)
        {
            if (!IsLockedChest(__instance)) return true;
            Plugin.Log.LogInfo("Buff chest: blocked WearNTear.ApplyDamage on a locked chest.");
            __result = false;
            return false;
        }

        /// <summary>
        /// Returns null for anything that is not a locked chest. Otherwise it returns a label from
        /// the tier's cost, for example "Cost: 250g", or "Cost: Free" for a cost of 0.
        /// </summary>
        internal static string CostLabel(Container container)
        {
            int tier = container != null ? LockedTier(container) : 0;
            if (tier == 0) return null;

            int cost = BuffChestTable.Tiers[tier - 1].Cost;
            return cost > 0 ? $"Cost: {cost}g" : "Cost: Free";
        }

        // Coins are the chest's currency, so none are left in the loot.
        private static void StripCoins(Container container)
        {
            // Inventories count items by the item's shared display name rather than its prefab
            // name, so the name is resolved from the Coins prefab.
            string coins = CoinsName();
            var inventory = container != null ? container.GetInventory() : null;
            if (coins == null || inventory == null) return;

            int present = inventory.CountItems(coins, -1, false);
            if (present > 0)
            {
                inventory.RemoveItem(coins, present, -1, false);
                Plugin.Log.LogInfo($"Buff chest: removed {present} coins from the loot.");
            }
        }

        private static void FillLoot(Container container, LootTable table, int tier)
        {
            var inventory = container != null ? container.GetInventory() : null;
            if (inventory == null) return;

            // The prefab's own loot is cleared first so only rolled items remain. The tier is
            // passed as the draw count, so a tier 3 chest rolls three items.
            inventory.RemoveAll();
            var rolled = AddLoot(inventory, table, tier,
                BuffChestTable.LootMultiplier, "Buff chest loot");
            Plugin.Log.LogInfo($"Buff chest loot: {(rolled.Count > 0 ? string.Join(", ", rolled) : "nothing")}.");
        }

        /// <summary>
        /// Weighted draws from the table, one per round. With Unique set, each pick leaves the
        /// pool, so no item repeats. Returns one "amount item" string per successful pick for
        /// logging.
        /// </summary>
        internal static List<string> AddLoot(Inventory inventory, LootTable table,
            int draws, float multiplier, string logPrefix)
        {
            var remaining = table.Items.ToList();
            var rolled = new List<string>();

            // A unique table smaller than the draw count ends early once its pool is empty.
            for (int round = 0; round < draws && remaining.Count > 0; round++)
            {
                // Roll falls in [0, total weight) and weights are subtracted in order. With
                // weights 3 and 1, a roll of 2.5 goes to -0.5 on the first item and picks it,
                // while a roll of 3.2 picks the second.
                float roll = Random.value * remaining.Sum(i => i.Weight);
                // Defaults to the last item in case float rounding never drives the roll below
                // zero.
                LootItem picked = remaining[remaining.Count - 1];
                foreach (LootItem item in remaining)
                {
                    roll -= item.Weight;
                    if (roll < 0f) { picked = item; break; }
                }
                // The pick leaves the pool before its prefab is checked, so an unknown item still
                // uses up a draw.
                if (table.Unique) remaining.Remove(picked);

                GameObject prefab = ObjectDB.instance != null
                    ? ObjectDB.instance.GetItemPrefab(picked.Item) : null;
                var drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
                if (drop == null)
                {
                    Plugin.Log.LogError($"{logPrefix}: unknown item {picked.Item}.");
                    continue;
                }

                // Random.Range with ints excludes the maximum, so the +1 makes Max reachable. The
                // result is scaled by the multiplier and is at least 1. With Min 2, Max 4 and a
                // multiplier of 1.5, a roll of 4 gives 6.
                int amount = Mathf.Max(1, Mathf.RoundToInt(Random.Range(picked.Min, picked.Max + 1) * multiplier));
                int maxStack = Mathf.Max(1, drop.m_itemData.m_shared.m_maxStackSize);
                // Adds one stack at a time: 120 items with a stack size of 50 go in as 50, 50 and
                // 20. On a full inventory the rest is dropped and the log still reports the rolled
                // amount.
                for (int left = amount; left > 0; left -= maxStack)
                {
                    if (!inventory.AddItem(prefab, Mathf.Min(left, maxStack)))
                    {
                        Plugin.Log.LogWarning($"{logPrefix}: the chest is full; {picked.Item} was cut short.");
                        break;
                    }
                }
                rolled.Add($"{amount} {picked.Item}");
            }
            return rolled;
        }

        private static void CheckLootItems()
        {
            // Without ObjectDB nothing can be resolved, so the check is skipped rather than
            // reporting every item as unknown.
            if (ObjectDB.instance == null) return;
            for (int biome = 0; biome < TerrainGenerator.BiomeCount; biome++)
            {
                var table = BuffChestTable.LootFor(biome);
                if (table == null) continue;
                foreach (var item in table.Items)
                {
                    var prefab = ObjectDB.instance.GetItemPrefab(item.Item);
                    if (prefab == null || prefab.GetComponent<ItemDrop>() == null)
                        Plugin.Log.LogError($"Buff chest loot for {TerrainGenerator.Order[biome]}: unknown item {item.Item}.");
                }
            }
        }

        private static void MakeBuffChest(GameObject chest, int tier, int biome)
        {
            var nview = chest.GetComponent<ZNetView>();
            if (nview == null || nview.GetZDO() == null) return;
            // The tier is written before the loot and label so LockedTier already sees a locked
            // chest. A chest without a ZDO is left untouched.
            nview.GetZDO().Set(TierHash, tier);

            var container = chest.GetComponent<Container>();
            // A biome with no table keeps the prefab's own loot, minus its coins.
            var loot = BuffChestTable.LootFor(biome);
            if (loot != null) FillLoot(container, loot, tier);
            else StripCoins(container);
            // The label is only attached once the view is valid, because it reads the chest's
            // state.
            if (container != null && nview.IsValid()) BuffChestLabel.Attach(container);
        }

        private static int LockedTier(Container container)
        {
            var nview = ContainerView(container);
            if (nview == null || !nview.IsValid()) return 0;
            // Tiers outside the table count as unlocked, so a stale value from a shorter table
            // never indexes Tiers out of range.
            int tier = nview.GetZDO().GetInt(TierHash, 0);
            if (tier < 1 || tier > BuffChestTable.Tiers.Length) return 0;
            return tier;
        }

        /// <summary>
        /// Registers the claim RPCs on every networked container, since any container may carry a
        /// tier. Each handler captures its own container instance.
        /// </summary>
        private static void ContainerAwakePostfix(Container __instance)
        {
            var nview = ContainerView(__instance);
            if (nview == null || nview.GetZDO() == null) return;
            nview.Register<int>(ClaimRpc, (sender, tier) => HandleClaim(__instance, sender, tier));
            nview.Register<int>(ResultRpc, (sender, tier) => HandleResult(__instance, tier));

            // Chests that load already locked get their label here; newly made ones get it in
            // MakeBuffChest.
            if (LockedTier(__instance) > 0) BuffChestLabel.Attach(__instance);
        }

        /// <summary>
        /// Returning false replaces vanilla hover text for locked chests. The $KEY_Use token is
        /// localized to the bound use key.
        /// </summary>
        private static bool GetHoverTextPrefix(Container __instance, ref string __result)
        {
            int tier = LockedTier(__instance);
            if (tier == 0) return true;

            var info = BuffChestTable.Tiers[tier - 1];
            string cost = info.Cost > 0 ? $"Pay {info.Cost} coins" : "Open (free)";
            __result = Localization.instance.Localize(
                $"{info.Name}\n[<color=yellow><b>$KEY_Use</b></color>] {cost}: {info.RewardText()}");
            return false;
        }

        // A locked chest always answers "used"; only a plain interaction by the local
        // player opens it.
        private static bool InteractPrefix(Container __instance, Humanoid character, bool hold, ref bool __result)
        {
            // Other characters and held interactions also get "used" but do nothing, so vanilla
            // opening never runs on a locked chest.
            int tier = LockedTier(__instance);
            if (tier == 0) return true;

            __result = true;
            if (!hold && character != null && character == Player.m_localPlayer)
                TryOpen(__instance, Player.m_localPlayer, tier);
            return false;
        }

        private static string CoinsName()
        {
            // Returns null when ObjectDB or the Coins prefab is missing, and callers treat that as
            // a failure.
            var prefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(CoinsPrefab) : null;
            var drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
            return drop != null ? drop.m_itemData.m_shared.m_name : null;
        }

        /// <summary>
        /// Client side of opening: check any earlier claim, take the coins, record the claim, and
        /// send it to the chest's owner. The result arrives later in HandleResult.
        /// </summary>
        private static void TryOpen(Container container, Player player, int tier)
        {
            var nview = ContainerView(container);
            var uid = nview.GetZDO().m_uid;
            var info = BuffChestTable.Tiers[tier - 1];

            // A claim younger than the timeout blocks repeats. An older one is refunded at its own
            // tier's cost and replaced. For example, a claim sent at t=100 makes a press at t=105
            // do nothing, while a press at t=111 refunds and claims again.
            if (Pending.TryGetValue(uid, out var inFlight))
            {
                if (Time.realtimeSinceStartup - inFlight.Time < ClaimTimeoutSeconds) return;
                Pending.Remove(uid);
                Refund(player, BuffChestTable.Tiers[inFlight.Tier - 1].Cost);
                Plugin.Log.LogWarning("Buff chest claim timed out; coins refunded.");
            }

            // The chest's owner decides the claim; the coins are taken before asking it.
            if (info.Cost > 0)
            {
                string coins = CoinsName();
                // Without the Coins item no payment can be taken, so no claim is sent.
                if (coins == null)
                {
                    Plugin.Log.LogError("Buff chest: the Coins item was not found; chests cannot be paid for.");
                    return;
                }
                var inventory = player.GetInventory();
                int have = inventory.CountItems(coins);
                if (have < info.Cost)
                {
                    string message = $"{info.Name} costs {info.Cost} coins (you have {have}).";
                    player.Message(MessageHud.MessageType.Center, message);
                    Plugin.Log.LogInfo($"Buff chest refused: {message}");
                    return;
                }
                // From here the coins are gone until HandleResult either grants the reward or
                // refunds them, or the timeout path refunds them.
                inventory.RemoveItem(coins, info.Cost);
            }

            // The claim is recorded before the RPC so a reply, even one handled locally, finds it.
            Pending[uid] = new PendingClaim { Tier = tier, Time = Time.realtimeSinceStartup };
            nview.InvokeRPC(ClaimRpc, tier);
        }

        /// <summary>
        /// Runs on whichever peer receives the claim. It replies to the sender with the accepted
        /// tier, 0 when the chest is no longer locked at that tier, or NotOwner.
        /// </summary>
        private static void HandleClaim(Container container, long sender, int tier)
        {
            var nview = ContainerView(container);
            if (nview == null || !nview.IsValid()) return;

            // Ownership can move between sending and receiving; NotOwner makes the client retry
            // instead of treating the claim as refused.
            if (!nview.IsOwner())
            {
                nview.InvokeRPC(sender, ResultRpc, NotOwner);
                return;
            }

            // A claim succeeds only if the stored tier still equals the claimed one. The first
            // claim processed clears the tier, so later claims on the same chest see 0 and fail.
            bool opened = tier >= 1 && nview.GetZDO().GetInt(TierHash, 0) == tier;
            if (opened)
            {
                // Tier 0 unlocks the chest for all the patches, the opened flag enables the
                // one-hit break, and health 1 keeps the health check in DamagePrefix passing.
                nview.GetZDO().Set(TierHash, 0);
                nview.GetZDO().Set(OpenedHash, true);
                nview.GetZDO().Set(ZDOVars.s_health, 1f);
            }
            nview.InvokeRPC(sender, ResultRpc, opened ? tier : 0);
        }

        /// <summary>
        /// Kept apart from 0 (already opened) and from the valid tiers 1 to n, so HandleResult can
        /// tell a retryable miss from a refusal.
        /// </summary>
        private const int NotOwner = -1;
        /// <summary>
        /// Up to 10 resends, half a second apart.
        /// </summary>
        private const int MaxClaimRetries = 10;
        private const float ClaimRetryDelay = 0.5f;

        private static IEnumerator RetryClaim(Container container, int tier)
        {
            // The delay gives ownership time to settle before the claim is resent.
            yield return new WaitForSeconds(ClaimRetryDelay);
            var nview = ContainerView(container);
            // Resends only while the claim is still pending, so a claim that was answered or timed
            // out is not sent again.
            if (nview != null && nview.IsValid()
                && Pending.ContainsKey(nview.GetZDO().m_uid))
                nview.InvokeRPC(ClaimRpc, tier);
        }

        private static void HandleResult(Container container, int tier)
        {
            var nview = ContainerView(container);
            var player = Player.m_localPlayer;
            if (nview == null || !nview.IsValid() || player == null) return;
            // Answers for chests with no pending claim are ignored, such as one already refunded
            // by the timeout, so nothing is refunded or granted twice.
            if (!Pending.TryGetValue(nview.GetZDO().m_uid, out var claim)) return;

            var uid = nview.GetZDO().m_uid;
            if (tier == NotOwner)
            {
                if (claim.Retries < MaxClaimRetries)
                {
                    // PendingClaim is a struct, so the changed copy is written back. Resetting
                    // Time keeps the 10-second timeout from firing while retries are running.
                    claim.Retries++;
                    claim.Time = Time.realtimeSinceStartup;
                    Pending[uid] = claim;
                    Plugin.Log.LogInfo("Buff chest claim reached a peer that no longer owns the chest; retrying.");
                    container.StartCoroutine(RetryClaim(container, claim.Tier));
                    return;
                }
            }

            // Reached on a real answer, or on NotOwner once all retries are used.
            Pending.Remove(uid);

            var info = BuffChestTable.Tiers[claim.Tier - 1];
            // An answer of 0 means someone else opened the chest first, and NotOwner here means
            // the retries ran out; both refund the full tier cost.
            if (tier != claim.Tier)
            {
                Refund(player, info.Cost);
                string reason = tier == NotOwner
                    ? "This chest is busy; try again."
                    : "This chest was already opened.";
                player.Message(MessageHud.MessageType.Center, reason);
                Plugin.Log.LogInfo($"Buff chest claim refused: {reason}");
                return;
            }

            // Only the paying client runs this, so the reward goes to the player who paid.
            Grant(player, info);
        }

        /// <summary>
        /// Gives coins to the player. Returns true when everything fit or there was nothing to
        /// give, and false when some coins were dropped or the Coins prefab was missing.
        /// </summary>
        private static bool Refund(Player player, int coins)
        {
            if (coins <= 0 || player == null) return true;
            var prefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(CoinsPrefab) : null;
            if (prefab == null)
            {
                Plugin.Log.LogError($"Buff chest: could not give {coins} coins; the Coins item was not found.");
                return false;
            }
            // AddItem takes one stack at a time; the coins that went in are counted, since a
            // partial add still returns false.
            var inventory = player.GetInventory();
            var item = prefab.GetComponent<ItemDrop>().m_itemData.Clone();
            int maxStack = Mathf.Max(1, item.m_shared.m_maxStackSize);
            // The count before adding lets the code measure what actually went in. For example,
            // with 30 held and 120 to give, if the inventory took only 70, then coins becomes 50
            // and those 50 are dropped.
            int had = inventory.CountItems(item.m_shared.m_name);
            int left = coins;
            while (left > 0 && inventory.AddItem(prefab, Mathf.Min(left, maxStack))) left -= maxStack;
            coins -= inventory.CountItems(item.m_shared.m_name) - had;
            if (coins <= 0) return true;

            // Coins that do not fit are dropped at the player's feet, a stack at a time.
            item.m_dropPrefab = prefab;
            for (left = coins; left > 0; left -= maxStack)
                ItemDrop.DropItem(item, Mathf.Min(left, maxStack), player.transform.position + Vector3.up, Quaternion.identity);
            Plugin.Log.LogWarning($"Buff chest: inventory full; dropped {coins} coins at the player's feet.");
            return false;
        }

        /// <summary>
        /// Raises one randomly chosen skill by the tier's amount. The announce flag only controls
        /// the on-screen message; the log line is always written.
        /// </summary>
        internal static void Grant(Player player, BuffChestTable.Tier tier, bool announce = true)
        {
            var skills = player.GetSkills();
            // Candidates are the skill types in the player's skill list, excluding None and All,
            // with duplicates removed.
            var available = skills.m_skills
                .Where(d => d != null && d.m_skill != Skills.SkillType.None
                    && d.m_skill != Skills.SkillType.All)
                .Select(d => d.m_skill)
                .Distinct()
                .ToList();

            float cap = BuffChestTable.SkillCap;
            // The predicate marks skills still below the cap so PickSkill can prefer them.
            var picked = PickSkill(available, s => GetSkill(skills, s).m_level < cap, tier.Pool);
            if (picked == Skills.SkillType.None)
            {
                player.Message(MessageHud.MessageType.Center, "No skill could be raised.");
                Plugin.Log.LogWarning($"Buff chest opened, but no skill was eligible for {tier.Name}.");
                return;
            }

            var skill = GetSkill(skills, picked);
            float before = skill.m_level;
            // MaxOut jumps straight to the cap; otherwise levels are added up to the cap. With a
            // cap of 100, a level of 95 and Levels 10, the result is 100.
            skill.m_level = tier.MaxOut ? cap : Mathf.Min(cap, before + tier.Levels);
            // Clears partial progress toward the next level so the new level starts fresh.
            skill.m_accumulator = 0f;

            // Runs the player's own level-up handling for the new level.
            player.OnSkillLevelup(picked, skill.m_level);

            if (announce)
                player.Message(MessageHud.MessageType.Center,
                    $"{tier.Name}: $skill_{picked.ToString().ToLowerInvariant()} {(int)before} -> {(int)skill.m_level}",
                    0, skill.m_info != null ? skill.m_info.m_icon : null);

            Plugin.Log.LogInfo($"Buff chest opened: {tier.Name} raised {picked} from {(int)before} to {(int)skill.m_level}.");
        }

        /// <summary>
        /// Restricts or weights candidates by the tier's pool. Returns None only when there are no
        /// candidates at all.
        /// </summary>
        private static Skills.SkillType PickSkill(List<Skills.SkillType> available, System.Func<Skills.SkillType, bool> belowCap,
            BuffChestTable.SkillPool pool)
        {
            var combat = BuffChestTable.CombatMovementSkills;

            var candidates = pool == BuffChestTable.SkillPool.CombatMovement
                ? available.Where(combat.Contains).ToList()
                : available;

            var below = candidates.Where(belowCap).ToList();
            // If every candidate is already capped, the full list is kept, so a capped skill can
            // still be picked and Grant leaves it at the cap.
            if (below.Count > 0) candidates = below;
            if (candidates.Count == 0) return Skills.SkillType.None;

            // Under PreferCombatMovement, combat and movement skills get the preferred weight and
            // others get 1. With a preferred weight of 3, two preferred and three other skills
            // total 9, so each preferred skill is drawn with chance 3/9.
            float Weight(Skills.SkillType s) => pool == BuffChestTable.SkillPool.PreferCombatMovement && combat.Contains(s)
                ? BuffChestTable.PreferredSkillWeight : 1f;
            float roll = Random.value * candidates.Sum(Weight);
            foreach (var candidate in candidates)
            {
                roll -= Weight(candidate);
                if (roll < 0f) return candidate;
            }
            // Fallback for float rounding, as in AddLoot.
            return candidates[candidates.Count - 1];
        }
        #region Placement

        private static void PlaceZoneCtrlPostfix(ZoneSystem __instance, Vector2s zoneID,
            ZoneSystem.SpawnMode mode, List<GameObject> spawnedObjects)
        {
            // Only full and ghost spawns create chests; other spawn modes are skipped.
            if (mode != ZoneSystem.SpawnMode.Full && mode != ZoneSystem.SpawnMode.Ghost) return;
            if (TerrainPatcher.Layout == null) return;

            // The plan excludes location areas, so it cannot be built until locations exist; a
            // zone generated earlier gets no chests.
            if (!__instance.LocationsGenerated)
            {
                if (!_warnedLocations)
                {
                    _warnedLocations = true;
                    Plugin.Log.LogWarning("Buff chests: a zone generated before locations; it gets no chests.");
                }
                return;
            }

            // Zones with no planned chests return here.
            if (!Plan(__instance).TryGetValue(zoneID, out var chests)) return;

            int spawned = 0;
            foreach (var chest in chests)
            {
                var prefab = ResolvePrefab(chest.Biome);
                // A biome whose prefab could not be resolved skips that chest; ResolvePrefab has
                // already logged why.
                if (prefab == null) continue;

                // Ghost objects are built inside the ghost init and handed back for the zone
                // control to track.
                if (mode == ZoneSystem.SpawnMode.Ghost) ZNetView.StartGhostInit();
                try
                {
                    var go = Object.Instantiate(prefab, chest.Position,
                        Quaternion.Euler(0f, chest.Yaw, 0f));
                    var nview = go.GetComponent<ZNetView>();
                    // Only chests that got a ZDO are made into buff chests and counted.
                    if (nview != null && nview.GetZDO() != null)
                    {
                        MakeBuffChest(go, chest.Tier, chest.Biome);
                        spawned++;
                    }
                    if (mode == ZoneSystem.SpawnMode.Ghost) spawnedObjects.Add(go);
                }
                finally
                {
                    if (mode == ZoneSystem.SpawnMode.Ghost) ZNetView.FinishGhostInit();
                }
            }
            Plugin.Log.LogInfo($"Buff chests: spawned {spawned} in zone {zoneID.x},{zoneID.y}.");
        }

        // Cleared when the world is re-established so a different seed cannot reuse stale
        // prefab references.
        internal static void ResetCaches()
        {
            // Called when the world is re-established; the next Plan call rebuilds everything.
            System.Array.Clear(PrefabCache, 0, PrefabCache.Length);
            _plan = null;
            _planLayout = null;
        }

        /// <summary>
        /// One resolved chest prefab per biome index; failures are not stored, so they are looked
        /// up again on the next call.
        /// </summary>
        private static readonly GameObject[] PrefabCache = new GameObject[TerrainGenerator.BiomeCount];

        private static GameObject ResolvePrefab(int biome)
        {
            if (PrefabCache[biome] != null) return PrefabCache[biome];

            GameObject resolved = null;
            string resolvedName = null;
            // Tries the biome's prefabs in order and then the fallback. The first one that has
            // both a Container and a ZNetView wins.
            foreach (string candidate in BuffChestTable.PrefabsFor(biome)
                .Concat(new[] { BuffChestTable.FallbackPrefab }))
            {
                resolved = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(candidate) : null;
                if (resolved != null && resolved.GetComponent<Container>() != null
                    && resolved.GetComponent<ZNetView>() != null)
                { resolvedName = candidate; break; }
                resolved = null;
            }
            if (resolved == null)
            {
                Plugin.Log.LogError($"Buff chests: no chest prefab found for {TerrainGenerator.Order[biome]}.");
                return null;
            }

            // Logs a warning when the chosen prefab is not the biome's first choice.
            string wanted = BuffChestTable.PrefabsFor(biome).FirstOrDefault() ?? BuffChestTable.FallbackPrefab;
            if (resolvedName == wanted)
                Plugin.Log.LogInfo($"Buff chests: {TerrainGenerator.Order[biome]} uses {resolvedName}.");
            else
                Plugin.Log.LogWarning($"Buff chests: {TerrainGenerator.Order[biome]} uses {resolvedName} because {wanted} is not a chest prefab.");
            PrefabCache[biome] = resolved;
            return resolved;
        }

        // Each pass relaxes the border, spacing, slope, land and water rules for chests the
        // stricter passes could not place.
        private static readonly PlacementPass[] Passes =
        {
            new PlacementPass { BlendScale = 1f, SpacingScale = 1f, MaxStep = 1.2f, MinLand = 0.95, AboveWater = 1.5f },
            new PlacementPass { BlendScale = 1.75f, SpacingScale = 0.5f, MaxStep = 2f, MinLand = 0.9, AboveWater = 0.8f },
            new PlacementPass { BlendScale = 2.25f, SpacingScale = 0.25f, MaxStep = 3f, MinLand = 0.8, AboveWater = 0.25f },
        };

        // The whole world's chests are planned once per layout from the world seed, so every
        // zone finds the same chests whenever it generates.
        private static Dictionary<Vector2s, List<PlannedChest>> Plan(ZoneSystem zs)
        {
            var layout = TerrainPatcher.Layout;
            // The cached plan is reused until the layout object changes.
            if (_plan != null && ReferenceEquals(_planLayout, layout)) return _plan;

            // Resolves prefabs and checks loot up front so missing items are reported once per
            // plan, not per zone.
            for (int biome = 0; biome < TerrainGenerator.BiomeCount; biome++) ResolvePrefab(biome);
            CheckLootItems();
            LocationLoot.CheckItems();

            var world = WorldGenerator.instance;
            // Seeded from the world seed mixed with a fixed constant, so the same world always
            // gives the same plan on every run and peer.
            var rng = new System.Random(world.GetSeed() ^ 0x43485354);
            // Each location becomes (x, z, radius) in a Vector4. The radius is the larger of its
            // exterior and interior radius, capped at 40, plus 6: an exterior of 32 gives 38, and
            // one of 60 gives 46.
            var exclusions = zs.m_locationInstances.Values
                .Select(l => new Vector4(l.m_position.x, l.m_position.z,
                    Mathf.Min(40f, Mathf.Max(l.m_location.m_exteriorRadius, l.m_location.m_interiorRadius)) + 6f, 0f))
                .ToList();
            // Samples are drawn from a square from -range to +range on both axes around the world
            // centre.
            float range = (float)(layout.Radius * 1.8);
            var taken = new List<Vector2>();
            var plan = new Dictionary<Vector2s, List<PlannedChest>>();
            var summary = new StringBuilder("Buff chests planned (biome | placed/wanted | relaxed):");
            int totalPlaced = 0, totalWanted = 0;
            int rejectedBiome = 0, rejectedLocation = 0, rejectedSpacing = 0, rejectedWater = 0, rejectedSlope = 0;

            // Chests are placed biome by biome, then tier by tier, all from one random stream, so
            // changing any count in the table moves every chest placed after it.
            for (int biome = 0; biome < TerrainGenerator.BiomeCount; biome++)
            {
                int placed = 0, wanted = 0, relaxed = 0;
                for (int tier = 1; tier <= BuffChestTable.Tiers.Length; tier++)
                {
                    for (int n = 0; n < BuffChestTable.Tiers[tier - 1].PerBiome; n++)
                    {
                        wanted++;
                        bool done = false;
                        for (int pass = 0; pass < Passes.Length && !done; pass++)
                        {
                            var rules = Passes[pass];
                            // The border blend limit is capped at 0.49. A MaxBorderBlend of 0.2
                            // would allow 0.2, 0.35 and 0.45 across the three passes.
                            float maxBlend = Mathf.Min(0.49f, BuffChestTable.MaxBorderBlend * rules.BlendScale);
                            float spacing = BuffChestTable.MinSpacing * rules.SpacingScale;
                            // Distances are compared squared to avoid square roots.
                            float spacing2 = spacing * spacing;
                            for (int attempt = 0; attempt < AttemptsPerChest && !done; attempt++)
                            {
                                float x = (float)(rng.NextDouble() * 2d - 1d) * range;
                                float z = (float)(rng.NextDouble() * 2d - 1d) * range;
                                var sample = layout.Lookup(x, z);
                                // Rejects the wrong biome, too much border blending, or too little
                                // land. Each counter feeds the summary log.
                                if (sample.Biome != biome || sample.Blend > maxBlend || sample.Land < rules.MinLand)
                                {
                                    rejectedBiome++;
                                    continue;
                                }

                                var point = new Vector2(x, z);
                                if (exclusions.Any(l => (new Vector2(l.x, l.y) - point).sqrMagnitude < l.z * l.z))
                                {
                                    rejectedLocation++;
                                    continue;
                                }
                                // Spacing is checked against chests of every biome, not just the
                                // current one.
                                if (taken.Any(o => (o - point).sqrMagnitude < spacing2))
                                {
                                    rejectedSpacing++;
                                    continue;
                                }

                                // Uses the world generator's height so it works for zones that are
                                // not loaded.
                                float height = world.GetHeight(x, z, out Color _);
                                if (height < zs.m_waterLevel + rules.AboveWater)
                                {
                                    rejectedWater++;
                                    continue;
                                }
                                if (!Flat(world, x, z, height, rules.MaxStep))
                                {
                                    rejectedSlope++;
                                    continue;
                                }

                                var position = new Vector3(x, height, z);
                                // The chest is filed under the zone containing it, which is the
                                // key PlaceZoneCtrlPostfix looks up.
                                var zone = ZoneSystem.GetZone(position);
                                taken.Add(point);
                                if (!plan.TryGetValue(zone, out var chests))
                                    plan[zone] = chests = new List<PlannedChest>();
                                chests.Add(new PlannedChest
                                {
                                    Position = position,
                                    Yaw = (float)(rng.NextDouble() * 360d),
                                    Biome = biome,
                                    Tier = tier
                                });
                                placed++;
                                // Counts chests that needed a relaxed pass, shown as the third
                                // column of the summary.
                                if (pass > 0) relaxed++;
                                done = true;
                            }
                        }
                    }
                }
                summary.Append("\n  ").Append(TerrainGenerator.Order[biome]).Append(" | ").Append(placed)
                    .Append('/').Append(wanted).Append(" | ").Append(relaxed);
                totalPlaced += placed;
                totalWanted += wanted;
            }

            summary.Append("\n  total | ").Append(totalPlaced).Append('/').Append(totalWanted)
                .Append("\n  rejected samples: biome/border ").Append(rejectedBiome)
                .Append(", location ").Append(rejectedLocation)
                .Append(", spacing ").Append(rejectedSpacing)
                .Append(", water ").Append(rejectedWater)
                .Append(", slope ").Append(rejectedSlope);
            // Logged as a warning whenever any wanted chest could not be placed.
            if (totalPlaced < totalWanted)
                Plugin.Log.LogWarning(summary.ToString());
            else
                Plugin.Log.LogInfo(summary.ToString());

            _plan = plan;
            _planLayout = layout;
            return plan;
        }

        // Locked chests already in the world plus the planned ones in zones not generated yet.
        internal static List<KeyValuePair<Vector3, int>> UnclaimedChests()
        {
            var result = new List<KeyValuePair<Vector3, int>>();
            var zoneSystem = ZoneSystem.instance;
            if (zoneSystem == null || ZDOMan.instance == null || BuffChestTable.Tiers == null) return result;

            // Reads ZDOMan's private id map, which holds every ZDO known to this peer.
            var objects = AccessTools.Field(typeof(ZDOMan), "m_objectsByID").GetValue(ZDOMan.instance)
                as Dictionary<ZDOID, ZDO>;
            if (objects != null)
            {
                foreach (var zdo in objects.Values)
                {
                    int tier = zdo.GetInt(TierHash, 0);
                    if (tier >= 1 && tier <= BuffChestTable.Tiers.Length)
                        result.Add(new KeyValuePair<Vector3, int>(zdo.GetPosition(), tier));
                }
            }

            // Adds planned chests only in zones not yet generated; chests in generated zones come
            // from the ZDOs above, and opened ones are left out.
            if (TerrainPatcher.Layout != null && zoneSystem.LocationsGenerated)
            {
                var isZoneGenerated = AccessTools.Method(typeof(ZoneSystem), "IsZoneGenerated", new[] { typeof(Vector2s) });
                foreach (var zone in Plan(zoneSystem))
                {
                    if ((bool)isZoneGenerated.Invoke(zoneSystem, new object[] { zone.Key })) continue;
                    foreach (var chest in zone.Value)
                        result.Add(new KeyValuePair<Vector3, int>(chest.Position, chest.Tier));
                }
            }
            return result;
        }

        /// <summary>
        /// Flat means the height 2 m away along both axes, in each direction, differs from the
        /// centre by less than maxStep.
        /// </summary>
        private static bool Flat(WorldGenerator wg, float x, float z, float h, float maxStep)
        {
            return Mathf.Abs(wg.GetHeight(x + 2f, z) - h) < maxStep
                && Mathf.Abs(wg.GetHeight(x - 2f, z) - h) < maxStep
                && Mathf.Abs(wg.GetHeight(x, z + 2f) - h) < maxStep
                && Mathf.Abs(wg.GetHeight(x, z - 2f) - h) < maxStep;
        }

        #endregion

        #region Commands

        private static void RegisterCommands()
        {
            // Terminal keeps its commands in a private static dictionary, read here by reflection.
            var commands = AccessTools.Field(typeof(Terminal), "commands").GetValue(null)
                as IDictionary<string, Terminal.ConsoleCommand>;
            if (commands == null)
            {
                Plugin.Log.LogError("Terminal command registry not found; buffchest was not registered.");
                return;
            }

            // Assigning by key replaces any earlier entry, so repeated terminal setup does not add
            // duplicates.
            commands["buffchest"] = new Terminal.ConsoleCommand("buffchest",
                "[tier N | open | hit [damage] | coins N] Spawn a locked buff chest, open or hit the nearest one, or add coins.",
                new Terminal.ConsoleEvent(BuffChestCommand), true, false, false, false, false, true, null, false, false, false);

            // Refreshes the terminal's command list so the new command is included.
            var terminal = Object.FindFirstObjectByType<Terminal>();
            if (terminal != null)
                AccessTools.Method(typeof(Terminal), "updateCommandList").Invoke(terminal, null);
        }

        /// <summary>
        /// Checks verbs in order: coins, hit, open, then a numeric tier to spawn. Anything else
        /// prints usage.
        /// </summary>
        private static void BuffChestCommand(Terminal.ConsoleEventArgs args)
        {
            var player = Player.m_localPlayer;
            if (player == null)
            {
                args.Context.AddString("buffchest: no local player.");
                return;
            }

            string verb = args.Length > 1 ? args[1].ToLowerInvariant() : "";
            int number;
            // Coins go through Refund, so coins that do not fit are dropped at the player's feet.
            if (verb == "coins" && args.Length > 2 && int.TryParse(args[2], out number) && number > 0)
            {
                args.Context.AddString(Refund(player, number)
                    ? $"buffchest: added {number} coins."
                    : "buffchest: inventory full; dropped the coins that did not fit on the ground.");
                return;
            }

            if (verb == "hit")
            {
                // Picks the nearest damageable container within range, locked or not.
                var target = Object.FindObjectsByType<Container>(FindObjectsSortMode.None)
                    .Where(c => c.GetComponent<IDestructible>() != null
                        && Vector3.Distance(c.transform.position, player.transform.position) < CommandRange)
                    .OrderBy(c => Vector3.Distance(c.transform.position, player.transform.position))
                    .FirstOrDefault();
                if (target == null)
                {
                    args.Context.AddString("buffchest: no damageable chest within 10 m.");
                    return;
                }

                // Without a valid positive damage value, the hit is huge blunt, chop and pickaxe
                // damage with tool tier 100. A custom value is blunt only, at tool tier 0.
                float damage = 0f;
                bool custom = args.Length > 2 && float.TryParse(args[2], out damage) && damage > 0f;
                var hit = new HitData
                {
                    m_point = target.transform.position,
                    m_dir = Vector3.down,
                    m_toolTier = (short)(custom ? 0 : 100)
                };
                hit.m_damage.m_blunt = custom ? damage : 100000f;
                if (!custom)
                {
                    hit.m_damage.m_chop = 100000f;
                    hit.m_damage.m_pickaxe = 100000f;
                }
                // The hit runs through the same damage patches, so a locked chest blocks it and an
                // opened one breaks.
                target.GetComponent<IDestructible>().Damage(hit);
                args.Context.AddString("buffchest: hit " + Utils.GetPrefabName(target.gameObject.name)
                    + (LockedTier(target) > 0 ? " (locked)." : " (unlocked)."));
                return;
            }

            if (verb == "open")
            {
                var chest = Object.FindObjectsByType<Container>(FindObjectsSortMode.None)
                    .Where(c => LockedTier(c) > 0
                        && Vector3.Distance(c.transform.position, player.transform.position) < CommandRange)
                    .OrderBy(c => Vector3.Distance(c.transform.position, player.transform.position))
                    .FirstOrDefault();
                if (chest == null)
                {
                    args.Context.AddString("buffchest: no locked buff chest within 10 m.");
                    return;
                }

                // Opening goes through TryOpen, so the command costs coins exactly like an
                // interaction.
                int tier = LockedTier(chest);
                args.Context.AddString($"buffchest: opening {BuffChestTable.Tiers[tier - 1].Name}.");
                TryOpen(chest, player, tier);
                return;
            }

            if (!int.TryParse(verb, out number) || number < 1 || number > BuffChestTable.Tiers.Length)
            {
                args.Context.AddString($"Usage: buffchest <1-{BuffChestTable.Tiers.Length}> | open | coins <n>");
                return;
            }

            // Spawns 5 m in front of the player on the ground, facing the player.
            var position = player.transform.position + player.transform.forward * 5f;
            position.y = ZoneSystem.instance.GetGroundHeight(position);
            var rotation = Quaternion.LookRotation(-player.transform.forward);

            // The server spawns the chest directly; clients must ask it.
            if (ZNet.instance.IsServer())
            {
                args.Context.AddString(SpawnByCommand(number, position, rotation));
                return;
            }

            // Clients ask the server, which spawns the chest after checking for an admin.
            var server = ZNet.instance.GetServerPeer();
            if (server == null || !server.IsReady())
            {
                args.Context.AddString("buffchest: the server connection is not ready.");
                return;
            }

            // Written in the order tier, position, rotation, which HandleSpawnRequest must read in
            // the same order.
            var request = new ZPackage();
            request.Write(number);
            request.Write(position);
            request.Write(rotation);
            server.m_rpc.Invoke(SpawnRequestRpc, request);
            args.Context.AddString("buffchest: requested a chest from the server.");
        }

        /// <summary>
        /// Runs for every new connection, registering both handlers on that peer's RPC channel.
        /// </summary>
        private static void RegisterSpawnRpc(ZNetPeer peer)
        {
            peer.m_rpc.Register<ZPackage>(SpawnRequestRpc, HandleSpawnRequest);
            peer.m_rpc.Register<string>(SpawnResponseRpc, HandleSpawnResponse);
        }

        private static void HandleSpawnRequest(ZRpc rpc, ZPackage request)
        {
            var net = ZNet.instance;
            if (net == null || !net.IsServer()) return;

            // The tier is not checked here; SpawnByCommand validates it.
            int tier = request.ReadInt();
            var position = request.ReadVector3();
            var rotation = request.ReadQuaternion();
            // The sender's host name decides admin rights; non-admins get a refusal message
            // instead of a chest.
            string result = net.IsAdmin(rpc.GetSocket().GetHostName())
                ? SpawnByCommand(tier, position, rotation)
                : "buffchest: you are not a server admin.";
            Plugin.Log.LogInfo($"buffchest request: {result}");
            rpc.Invoke(SpawnResponseRpc, result);
        }

        private static void HandleSpawnResponse(ZRpc rpc, string result)
        {
            var server = ZNet.instance != null ? ZNet.instance.GetServerPeer() : null;
            // Accepts responses only from the current server connection.
            if (server == null || server.m_rpc != rpc) return;

            if (Console.instance != null)
            {
                Console.instance.AddString(result);
                return;
            }
            Plugin.Log.LogInfo(result);
        }

        private static string SpawnByCommand(int tier, Vector3 pos, Quaternion rotation)
        {
            // Tier is checked again because a client request can carry any value.
            if (tier < 1 || tier > BuffChestTable.Tiers.Length)
                return $"buffchest: tier must be 1-{BuffChestTable.Tiers.Length}.";

            // The chest's biome comes from the layout at the spawn point, defaulting to index 0
            // when there is no layout.
            int biome = TerrainPatcher.Layout != null ? TerrainPatcher.Layout.Lookup(pos.x, pos.z).Biome : 0;
            var prefab = ResolvePrefab(biome);
            if (prefab == null) return "buffchest: no chest prefab available.";

            MakeBuffChest(Object.Instantiate(prefab, pos, rotation), tier, biome);
            string name = BuffChestTable.Tiers[tier - 1].Name;
            Plugin.Log.LogInfo($"Buff chest spawned by command: {name} ({prefab.name}).");
            return $"buffchest: spawned {name}.";
        }

        #endregion

        /// <summary>
        /// Time is the real time of the last send, refreshed on each retry; Retries counts resends
        /// after NotOwner answers.
        /// </summary>
        private struct PendingClaim
        {
            public int Tier;
            public float Time;
            public int Retries;
        }

        /// <summary>
        /// Scales and limits for one placement pass; see Passes for the values used.
        /// </summary>
        private struct PlacementPass
        {
            public float AboveWater;
            public float BlendScale;
            public float SpacingScale;
            public float MaxStep;
            public double MinLand;
        }

        /// <summary>
        /// A chest decided by Plan: its world position, rotation around the vertical axis, biome
        /// and tier.
        /// </summary>
        private struct PlannedChest
        {
            public Vector3 Position;
            public float Yaw;
            public int Biome;
            public int Tier;
        }
    }
}
