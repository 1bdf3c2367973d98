/*
 * Adds a coin drop to creature deaths through a prefix on Character.OnDeath. Players, tamed
 * creatures and test dummies are left out, and only the peer that owns the creature's ZNetView
 * drops. The amount is drawn uniformly from BuffChestTable.GoldDropMin through GoldDropMax.
 */
using HarmonyLib;
using UnityEngine;

namespace Muckheim
{
    // Every killed creature that is neither a player nor tamed drops a
    // random amount of coins. Runs on the creature's owner.
    internal static class GoldDrops
    {
        internal static void Apply(Harmony harmony)
        {
            harmony.Patch(
                original: AccessTools.Method(typeof(Character), nameof(Character.OnDeath)),
                prefix: new HarmonyMethod(typeof(GoldDrops), nameof(OnDeathPrefix)));
        }

        private static void OnDeathPrefix(Character __instance)
        {
            if (__instance.IsPlayer() || __instance.IsTamed()) return;
            // A maximum of zero turns drops off.
            if (BuffChestTable.GoldDropMax <= 0) return;

            ZNetView view = __instance.GetComponent<ZNetView>();
            // The ownership check means only one peer runs the drop, so other peers that see the
            // same death add no coins.
            if (view == null || !view.IsValid() || !view.IsOwner() || TestDummies.IsDummy(view.GetZDO()))
                return;

            GameObject prefab = ObjectDB.instance != null
                ? ObjectDB.instance.GetItemPrefab("Coins") : null;
            var drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
            if (drop == null)
            {
                Plugin.Log.LogError("Gold drop: the Coins item was not found.");
                return;
            }

            // The integer Random.Range excludes its upper bound, hence the + 1: a min of 2 and a
            // max of 5 give 2, 3, 4 or 5 coins.
            int amount = Random.Range(BuffChestTable.GoldDropMin, BuffChestTable.GoldDropMax + 1);
            // A minimum below one can draw zero or less, and those deaths drop nothing.
            if (amount <= 0) return;

            // The dropped stack is built from a clone of the Coins prefab's item data.
            ItemDrop.ItemData gold = drop.m_itemData.Clone();
            // The dropped item needs its prefab.
            gold.m_dropPrefab = prefab;
            ItemDrop.DropItem(
                gold, amount, __instance.GetCenterPoint() + Vector3.up * 0.5f, Quaternion.identity);

            Plugin.Log.LogInfo(
                $"Gold drop: {Utils.GetPrefabName(__instance.gameObject.name)} dropped {amount} coins.");
        }
    }
}
