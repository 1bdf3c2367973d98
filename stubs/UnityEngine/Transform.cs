// Stand-in for Unity: Transform and RectTransform (a real parent/child hierarchy with local and world poses).
using System.Collections.Generic;

namespace UnityEngine
{
    public class Transform : Component
    {
        internal Transform m_parent;
        internal List<Transform> m_children = new List<Transform>();
        internal Vector3 m_localPosition;
        internal Quaternion m_localRotation = Quaternion.identity;
        internal Vector3 m_localScale = Vector3.one;
        protected internal Transform() { }

        public Vector3 localPosition { get => m_localPosition; set => m_localPosition = value; }
        public Quaternion localRotation { get => m_localRotation; set => m_localRotation = Quaternion.Normalize(value); }
        public Vector3 localScale { get => m_localScale; set => m_localScale = value; }
        public Vector3 position
        {
            get => ReferenceEquals(m_parent, null) ? m_localPosition : m_parent.TransformPoint(m_localPosition);
            set => m_localPosition = ReferenceEquals(m_parent, null) ? value : m_parent.InverseTransformPoint(value);
        }
        public Quaternion rotation
        {
            get => ReferenceEquals(m_parent, null) ? m_localRotation : m_parent.rotation * m_localRotation;
            set => localRotation = ReferenceEquals(m_parent, null) ? value : Quaternion.Inverse(m_parent.rotation) * value;
        }
        public Vector3 forward => rotation * Vector3.forward;
        public Vector3 right => rotation * Vector3.right;
        public Vector3 up => rotation * Vector3.up;

        public Vector3 TransformPoint(Vector3 p)
        {
            Vector3 w = m_localRotation * Vector3.Scale(m_localScale, p) + m_localPosition;
            return ReferenceEquals(m_parent, null) ? w : m_parent.TransformPoint(w);
        }
        public Vector3 InverseTransformPoint(Vector3 p)
        {
            Vector3 l = ReferenceEquals(m_parent, null) ? p : m_parent.InverseTransformPoint(p);
            l = Quaternion.Inverse(m_localRotation) * (l - m_localPosition);
            return new Vector3(Div(l.x, m_localScale.x), Div(l.y, m_localScale.y), Div(l.z, m_localScale.z));
        }
        private static float Div(float a, float b) => b == 0f ? 0f : a / b;
        public void LookAt(Vector3 worldPosition)
        {
            Vector3 dir = worldPosition - position;
            if (dir.sqrMagnitude > 1E-10f) rotation = Quaternion.LookRotation(dir, Vector3.up);
        }

        public Transform parent { get => m_parent; set => SetParent(value, true); }
        public void SetParent(Transform p) => SetParent(p, true);
        public void SetParent(Transform parent, bool worldPositionStays) => EngineLoop.SetParent(this, parent, worldPositionStays);
        public Transform root { get { Transform t = this; while (!ReferenceEquals(t.m_parent, null)) t = t.m_parent; return t; } }
        public bool IsChildOf(Transform parent)
        {
            for (Transform t = this; !ReferenceEquals(t, null); t = t.m_parent) if (ReferenceEquals(t, parent)) return true;
            return false;
        }
        public Transform Find(string n)
        {
            Transform cur = this;
            foreach (string part in n.Split('/'))
            {
                if (part.Length == 0) continue;
                cur = cur.m_children.Find(c => c.m_gameObject.m_name == part);
                if (cur == null) return null;
            }
            return cur;
        }
    }

    public class RectTransform : Transform
    {
        public Vector2 anchorMin = new Vector2(0.5f, 0.5f);
        public Vector2 anchorMax = new Vector2(0.5f, 0.5f);
        public Vector2 pivot = new Vector2(0.5f, 0.5f);
        /// <summary>
        /// This is just localPosition's x and y, whatever the anchors and pivot. In Unity it is
        /// measured from the anchors' reference point in the parent rectangle, so the two differ
        /// once the anchors leave the parent's pivot.
        /// </summary>
        public Vector2 anchoredPosition { get => new Vector2(localPosition.x, localPosition.y); set => localPosition = new Vector3(value.x, value.y, localPosition.z); }
    }
}
