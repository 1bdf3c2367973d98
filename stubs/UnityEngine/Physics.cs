// Stand-in for Unity: colliders and line-of-sight queries against the colliders' world bounds (no simulation).
using System;

namespace UnityEngine
{
    public class Collider : Component
    {
        public bool enabled { get; set; } = true;
        public bool isTrigger { get; set; }
        // World-space axis-aligned bounds of a unit box around the transform.
        public Bounds bounds
        {
            get
            {
                var b = new Bounds { min = transform.TransformPoint(new Vector3(-0.5f, -0.5f, -0.5f)) };
                b.max = b.min;
                for (int i = 1; i < 8; i++)
                    b.Encapsulate(transform.TransformPoint(new Vector3((i & 1) - 0.5f, ((i >> 1) & 1) - 0.5f, ((i >> 2) & 1) - 0.5f)));
                return b;
            }
        }
    }

    public struct RaycastHit
    {
        internal Collider m_Collider;
        public Vector3 point { get; internal set; }
        public float distance { get; internal set; }
        public Collider collider => m_Collider;
    }

    public struct LayerMask
    {
        // Unity's built-in layers and the game's own.
        private static readonly string[] s_names =
        {
            "Default", "TransparentFX", "Ignore Raycast", null, "Water", "UI", null, null, "effect", "character", "piece", "terrain",
            "item", "ghost", "character_trigger", "static_solid", "piece_nonsolid", "character_ghost", "hitbox", "skybox",
            "Default_small", "WaterVolume", "weapon", "blocker", "pathblocker", "viewblock", "character_net", "character_noenv",
            "vehicle", "smoke", "Ignore Raycast 2", "LavaVolume"
        };
        public static int GetMask(params string[] layerNames)
        {
            int mask = 0;
            foreach (string name in layerNames) { int l = Array.IndexOf(s_names, name); if (l >= 0) mask |= 1 << l; }
            return mask;
        }
    }

    // Every collider here is on layer 0 ("Default"); triggers are hit too, as with Unity's default settings.
    public static class Physics
    {
        public static bool Linecast(Vector3 start, Vector3 end, out RaycastHit hitInfo, int layerMask)
        {
            hitInfo = default;
            Vector3 d = end - start;
            float length = d.magnitude;
            // A mask that leaves out Default gives no hit at all, whatever the colliders; Unity
            // instead tests each collider against the mask by its own layer.
            if (length < 1E-6f || (layerMask & 1) == 0) return false;
            Vector3 dir = d / length;
            bool hit = false;
            foreach (Collider c in EngineLoop.FindAll<Collider>(false, FindObjectsSortMode.None))
                if (c.enabled && c.bounds.IntersectRay(start, dir, out float at) && at <= length && (!hit || at < hitInfo.distance))
                {
                    hitInfo = new RaycastHit { m_Collider = c, point = start + dir * at, distance = at };
                    hit = true;
                }
            return hit;
        }
    }
}
