// Stand-in for Valheim (the game): DropTable, a weighted list of item drops (a container's default items).
using System;
using System.Collections.Generic;
using UnityEngine;

[Serializable]
public partial class DropTable
{
    public List<DropData> m_drops = new List<DropData>();
    public int m_dropMin = 1;
    public int m_dropMax = 1;
    public float m_dropChance = 1f;
    public bool m_oneOfEach;

    [Serializable]
    public struct DropData
    {
        public GameObject m_item;
        public int m_stackMin;
        public int m_stackMax;
        public float m_weight;

        public override string ToString() => (m_item != null ? m_item.name : "null") + " " + m_stackMin + "-" + m_stackMax + " (weight " + m_weight + ")";
    }

    public bool IsEmpty() => m_drops == null || m_drops.Count == 0;

    // Rolls the table: m_dropMin..m_dropMax picks, weighted, each a stack of m_stackMin..m_stackMax.
    public List<ItemDrop.ItemData> GetDropListItems()
    {
        var result = new List<ItemDrop.ItemData>();
        if (IsEmpty() || UnityEngine.Random.value > m_dropChance) return result;
        var left = new List<DropData>(m_drops);
        int picks = UnityEngine.Random.Range(m_dropMin, m_dropMax + 1);
        for (int i = 0; i < picks && left.Count > 0; i++)
        {
            float total = 0f;
            foreach (DropData d in left) total += d.m_weight;
            float roll = UnityEngine.Random.Range(0f, total);
            DropData picked = left[left.Count - 1];
            foreach (DropData d in left)
            {
                roll -= d.m_weight;
                if (roll <= 0f) { picked = d; break; }
            }
            if (m_oneOfEach) left.Remove(picked);
            ItemDrop drop = picked.m_item != null ? picked.m_item.GetComponent<ItemDrop>() : null;
            if (drop == null) continue;
            ItemDrop.ItemData item = drop.m_itemData.Clone();
            item.m_dropPrefab = picked.m_item;
            item.m_stack = Mathf.Max(1, UnityEngine.Random.Range(picked.m_stackMin, picked.m_stackMax + 1));
            result.Add(item);
        }
        return result;
    }
}
