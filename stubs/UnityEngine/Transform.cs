// Stand-in for the Unity engine (UnityEngine.dll): Transform and RectTransform hierarchy maths. Not Unity's code.
using System.Collections.Generic;

namespace UnityEngine
{
    public partial class Transform
    {
        internal Transform parent0;
        internal readonly List<Transform> children = new List<Transform>();
        Vector3 localPos, localScl = Vector3.one;
        Quaternion localRot = Quaternion.identity;

        internal virtual void CopyLocal(Transform src) { localPos = src.localPos; localRot = src.localRot; localScl = src.localScl; }
        internal IEnumerable<Transform> Walk()
        {
            yield return this;
            foreach (var c in children.ToArray()) foreach (var t in c.Walk()) yield return t;
        }

        public Transform parent { get => parent0; set => SetParent(value, true); }
        public Transform root => parent0 == null ? this : parent0.root;
        /// <summary>
        /// A root transform reports 0 here and SetSiblingIndex does nothing for it, unlike Unity,
        /// where root objects have an index among the scene's root objects.
        /// </summary>
        public int GetSiblingIndex() => parent0 == null ? 0 : parent0.children.IndexOf(this);
        public void SetSiblingIndex(int index)
        {
            if (parent0 == null) return;
            parent0.children.Remove(this);
            parent0.children.Insert(Mathf.Clamp(index, 0, parent0.children.Count), this);
        }
        public bool IsChildOf(Transform parent) { for (var t = this; t != null; t = t.parent0) if (t == parent) return true; return false; }

        public void SetParent(Transform p) => SetParent(p, true);
        /// <summary>
        /// There is no check against making a transform its own ancestor, unlike Unity, which
        /// refuses such a parent and logs an error.
        /// </summary>
        public void SetParent(Transform p, bool worldPositionStays)
        {
            Vector3 pos = position, scl = lossyScale; Quaternion rot = rotation;
            bool was = gameObject.activeInHierarchy;
            parent0?.children.Remove(this);
            parent0 = p;
            p?.children.Add(this);
            if (worldPositionStays)
            {
                position = pos; rotation = rot;
                Vector3 ps = p == null ? Vector3.one : p.lossyScale;
                localScl = new Vector3(Div(scl.x, ps.x), Div(scl.y, ps.y), Div(scl.z, ps.z));
            }
            if (!was && gameObject.activeInHierarchy) gameObject.Awaken();
            else if (was && !gameObject.activeInHierarchy) foreach (var b in gameObject.Behaviours(true)) if (b.enabled0 && b.awoken && b.go.activeSelf) b.Call("OnDisable");
        }
        static float Div(float a, float b) => b == 0f ? a : a / b;

        public Vector3 localPosition { get => localPos; set => localPos = value; }
        public Quaternion localRotation { get => localRot; set => localRot = value; }
        public Vector3 localScale { get => localScl; set => localScl = value; }

        public Vector3 position
        {
            get => parent0 == null ? localPos : parent0.TransformPoint(localPos);
            set => localPos = parent0 == null ? value : parent0.InverseTransformPoint(value);
        }
        public Quaternion rotation
        {
            get => parent0 == null ? localRot : parent0.rotation * localRot;
            set => localRot = parent0 == null ? value : Quaternion.Inverse(parent0.rotation) * value;
        }
        public Vector3 eulerAngles { get => rotation.eulerAngles; set => rotation = Quaternion.Euler(value); }
        /// <summary>
        /// Parent scales are multiplied axis by axis with rotation ignored, so this can differ from
        /// Unity's lossyScale under a rotated parent with non-uniform scale.
        /// </summary>
        public Vector3 lossyScale => parent0 == null ? localScl : Vector3.Scale(parent0.lossyScale, localScl);

        public Vector3 right => rotation * Vector3.right;
        public Vector3 up => rotation * Vector3.up;

        public Vector3 TransformPoint(Vector3 position)
        {
            var p = localPos + localRot * Vector3.Scale(localScl, position);
            return parent0 == null ? p : parent0.TransformPoint(p);
        }
        public Vector3 InverseTransformPoint(Vector3 position)
        {
            var p = (parent0 == null ? position : parent0.InverseTransformPoint(position)) - localPos;
            p = Quaternion.Inverse(localRot) * p;
            return new Vector3(Div(p.x, localScl.x), Div(p.y, localScl.y), Div(p.z, localScl.z));
        }
        public void SetPositionAndRotation(Vector3 position, Quaternion rotation) { this.position = position; this.rotation = rotation; }
        public Transform Find(string n)
        {
            var t = this;
            foreach (var part in n.Split('/')) if ((t = t.children.Find(c => c.name == part)) == null) return null;
            return t;
        }

        public void Rotate(float xAngle, float yAngle, float zAngle) => localRot = localRot * Quaternion.Euler(xAngle, yAngle, zAngle);
        public void Rotate(Vector3 eulers) => Rotate(eulers.x, eulers.y, eulers.z);
    }

    public sealed partial class RectTransform
    {
        Vector2 aMin = new Vector2(0.5f, 0.5f), aMax = new Vector2(0.5f, 0.5f), piv = new Vector2(0.5f, 0.5f), size = new Vector2(100f, 100f);

        internal override void CopyLocal(Transform src)
        {
            base.CopyLocal(src);
            if (src is RectTransform r) { aMin = r.aMin; aMax = r.aMax; piv = r.piv; size = r.size; }
        }

        Rect ParentRect => parent is RectTransform p ? p.rect : new Rect(0f, 0f, 0f, 0f);
        Vector2 AnchorRef { get { var pr = ParentRect; return pr.min + Vector2.Scale(pr.size, aMin + Vector2.Scale(aMax - aMin, piv)); } }

        public Vector2 anchoredPosition
        {
            get => (Vector2)localPosition - AnchorRef;
            set { var r = AnchorRef + value; localPosition = new Vector3(r.x, r.y, localPosition.z); }
        }
        public Vector2 sizeDelta { get => size; set => size = value; }
        public Vector2 anchorMin { get => aMin; set { var a = anchoredPosition; aMin = value; anchoredPosition = a; } }
        public Vector2 anchorMax { get => aMax; set { var a = anchoredPosition; aMax = value; anchoredPosition = a; } }
        public Vector2 pivot { get => piv; set { var a = anchoredPosition; piv = value; anchoredPosition = a; } }
        public Vector2 offsetMin
        {
            get => anchoredPosition - Vector2.Scale(size, piv);
            set { var max = offsetMax; size = max - value; anchoredPosition = value + Vector2.Scale(size, piv); }
        }
        public Vector2 offsetMax
        {
            get => anchoredPosition + Vector2.Scale(size, Vector2.one - piv);
            set { var min = offsetMin; size = value - min; anchoredPosition = min + Vector2.Scale(size, piv); }
        }
        public Rect rect
        {
            get
            {
                var s = Vector2.Scale(ParentRect.size, aMax - aMin) + size;
                return new Rect(-piv.x * s.x, -piv.y * s.y, s.x, s.y);
            }
        }
    }
}
