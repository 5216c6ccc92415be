// Stand-in for Unity (UnityEngine UI module): RectTransform layout math and RectTransformUtility hit tests.
using System.Collections.Generic;

namespace UnityEngine {
    // The rect follows from the anchors, pivot and sizeDelta inside the parent's rect; the pivot sits at
    // anchoredPosition from the anchors' reference point, and localPosition (the Transform's) is kept in
    // step: a localPosition written from outside (position, SetParent keeping the world position) moves
    // anchoredPosition, otherwise anchoredPosition holds while the parent's rect changes or the parent is
    // replaced. A root screen-space canvas is the screen: its rect is Screen.width x Screen.height and its
    // centre sits at the screen's centre in world space, so world coordinates under it are screen pixels.
    public partial class RectTransform : Transform {
        private Vector2 m_AnchorMin = new Vector2(0.5f, 0.5f);
        private Vector2 m_AnchorMax = new Vector2(0.5f, 0.5f);
        private Vector2 m_Pivot = new Vector2(0.5f, 0.5f);
        private Vector2 m_SizeDelta = new Vector2(100f, 100f);
        private Vector2 m_AnchoredPosition;
        // The localPosition this rect last wrote; any other value was written from outside.
        private Vector3 m_WrittenLocal;

        public Vector2 anchorMin {
            get => m_AnchorMin;
            set { if (m_AnchorMin != value) Change(value, m_AnchorMax, m_Pivot, m_SizeDelta, anchoredPosition); }
        }

        public Vector2 anchorMax {
            get => m_AnchorMax;
            set { if (m_AnchorMax != value) Change(m_AnchorMin, value, m_Pivot, m_SizeDelta, anchoredPosition); }
        }

        public Vector2 pivot {
            get => m_Pivot;
            set { if (m_Pivot != value) Change(m_AnchorMin, m_AnchorMax, value, m_SizeDelta, anchoredPosition); }
        }

        public Vector2 sizeDelta {
            get => m_SizeDelta;
            set { if (m_SizeDelta != value) Change(m_AnchorMin, m_AnchorMax, m_Pivot, value, anchoredPosition); }
        }

        public Vector2 anchoredPosition {
            get {
                SyncChain();
                return m_AnchoredPosition;
            }
            set {
                SyncChain();
                m_AnchoredPosition = value;
                SyncSelf();
            }
        }

        public Vector2 offsetMin {
            get {
                Vector2 a = anchoredPosition;
                return new Vector2(a.x - m_SizeDelta.x * m_Pivot.x, a.y - m_SizeDelta.y * m_Pivot.y);
            }
            set {
                Vector2 shift = value - offsetMin;
                Vector2 a = m_AnchoredPosition;
                Change(m_AnchorMin, m_AnchorMax, m_Pivot, m_SizeDelta - shift,
                    new Vector2(a.x + shift.x * (1f - m_Pivot.x), a.y + shift.y * (1f - m_Pivot.y)));
            }
        }

        public Vector2 offsetMax {
            get {
                Vector2 a = anchoredPosition;
                return new Vector2(a.x + m_SizeDelta.x * (1f - m_Pivot.x), a.y + m_SizeDelta.y * (1f - m_Pivot.y));
            }
            set {
                Vector2 shift = value - offsetMax;
                Vector2 a = m_AnchoredPosition;
                Change(m_AnchorMin, m_AnchorMax, m_Pivot, m_SizeDelta + shift,
                    new Vector2(a.x + shift.x * m_Pivot.x, a.y + shift.y * m_Pivot.y));
            }
        }

        public Rect rect {
            get {
                SyncChain();
                return LocalRect();
            }
        }

        public void GetWorldCorners(Vector3[] fourCornersArray) {
            if (fourCornersArray == null || fourCornersArray.Length < 4) return;
            SyncChain();
            Rect r = LocalRect();
            fourCornersArray[0] = TransformPoint(new Vector3(r.xMin, r.yMin, 0f));
            fourCornersArray[1] = TransformPoint(new Vector3(r.xMin, r.yMax, 0f));
            fourCornersArray[2] = TransformPoint(new Vector3(r.xMax, r.yMax, 0f));
            fourCornersArray[3] = TransformPoint(new Vector3(r.xMax, r.yMin, 0f));
        }

        // ---------------------------------------------------------------- stand-in internals

        // A root canvas in a screen-space mode: its rect is the screen.
        internal bool IsScreenCanvas {
            get {
                if (m_Parent is RectTransform) return false;
                Canvas canvas = GetComponent<Canvas>();
                return canvas != null && canvas.renderMode != RenderMode.WorldSpace;
            }
        }

        internal static Vector2 ScreenSize => new Vector2(Screen.width, Screen.height);

        // Puts a root screen-space canvas over the screen: screen-sized, its centre at the screen's centre.
        internal void SyncScreenCanvas() {
            if (!IsScreenCanvas) return;
            Vector2 screen = ScreenSize;
            if (m_SizeDelta != screen || m_AnchorMin != Vector2.zero || m_AnchorMax != Vector2.zero || m_Pivot != new Vector2(0.5f, 0.5f))
                Apply(Vector2.zero, Vector2.zero, new Vector2(0.5f, 0.5f), screen, m_AnchoredPosition);
            Vector3 centre = new Vector3(screen.x * 0.5f, screen.y * 0.5f, 0f);
            if (position != centre) position = centre;
            if (rotation != Quaternion.identity) rotation = Quaternion.identity;
        }

        // Brings this rect and its RectTransform ancestors up to date, outermost first.
        internal void SyncChain() {
            if (m_Parent is RectTransform p) p.SyncChain();
            else SyncScreenCanvas();
            SyncSelf();
        }

        private void SyncSelf() {
            Vector3 local = m_LocalPosition;
            Vector2 reference = AnchorReference();
            if (local.x != m_WrittenLocal.x || local.y != m_WrittenLocal.y || local.z != m_WrittenLocal.z)
                m_AnchoredPosition = new Vector2(local.x - reference.x, local.y - reference.y);
            Vector3 want = new Vector3(m_AnchoredPosition.x + reference.x, m_AnchoredPosition.y + reference.y, local.z);
            if (want.x != local.x || want.y != local.y) localPosition = want;
            m_WrittenLocal = want;
        }

        private Rect LocalRect() {
            Vector2 size = Size();
            return new Rect(0f - m_Pivot.x * size.x, 0f - m_Pivot.y * size.y, size.x, size.y);
        }

        private Vector2 Size() {
            if (IsScreenCanvas) return ScreenSize;
            Vector2 parentSize = m_Parent is RectTransform p ? p.Size() : Vector2.zero;
            return new Vector2(parentSize.x * (m_AnchorMax.x - m_AnchorMin.x) + m_SizeDelta.x,
                parentSize.y * (m_AnchorMax.y - m_AnchorMin.y) + m_SizeDelta.y);
        }

        // Where the pivot sits (in the parent's space) when anchoredPosition is zero.
        private Vector2 AnchorReference() {
            if (!(m_Parent is RectTransform p)) return Vector2.zero;
            Rect r = p.LocalRect();
            float x = Mathf.LerpUnclamped(m_AnchorMin.x, m_AnchorMax.x, m_Pivot.x);
            float y = Mathf.LerpUnclamped(m_AnchorMin.y, m_AnchorMax.y, m_Pivot.y);
            return new Vector2(r.xMin + r.width * x, r.yMin + r.height * y);
        }

        // Applies new layout values: this rect takes the given anchoredPosition and every descendant keeps
        // its own, so children follow when this rect moves its edges.
        private void Change(Vector2 min, Vector2 max, Vector2 newPivot, Vector2 delta, Vector2 at) {
            SyncChain();
            Apply(min, max, newPivot, delta, at);
        }

        private void Apply(Vector2 min, Vector2 max, Vector2 newPivot, Vector2 delta, Vector2 at) {
            List<RectTransform> below = null;
            CollectDescendants(this, ref below);
            m_AnchorMin = min;
            m_AnchorMax = max;
            m_Pivot = newPivot;
            m_SizeDelta = delta;
            m_AnchoredPosition = at;
            SyncSelf();
            if (below == null) return;
            foreach (RectTransform rt in below) rt.SyncSelf();
        }

        // Descendant rects, outermost first, each brought up to date against the current layout.
        private static void CollectDescendants(Transform t, ref List<RectTransform> into) {
            foreach (Transform child in t.m_Children) {
                if (!(child is RectTransform rt)) continue;
                rt.SyncSelf();
                into ??= new List<RectTransform>();
                into.Add(rt);
                CollectDescendants(rt, ref into);
            }
        }
    }

    // The stand-in lays out every screen-space canvas 1:1 in screen pixels (see RectTransform), so the
    // camera a caller passes for such a canvas is not needed: a screen point is the world point (x, y, 0),
    // cast along +z onto the rect's plane.
    public static partial class RectTransformUtility {
        public static bool RectangleContainsScreenPoint(RectTransform rect, Vector2 screenPoint, Camera cam) {
            if (rect == null) return false;
            return ScreenPointToLocalPointInRectangle(rect, screenPoint, cam, out Vector2 local) && rect.rect.Contains(local);
        }

        public static bool ScreenPointToLocalPointInRectangle(RectTransform rect, Vector2 screenPoint, Camera cam, out Vector2 localPoint) {
            localPoint = Vector2.zero;
            if (rect == null) return false;
            rect.SyncChain();
            Vector3 from = rect.InverseTransformPoint(new Vector3(screenPoint.x, screenPoint.y, 0f));
            Vector3 along = rect.InverseTransformPoint(new Vector3(screenPoint.x, screenPoint.y, 1f)) - from;
            if (Mathf.Abs(along.z) < 1e-6f) return false;
            float t = -from.z / along.z;
            localPoint = new Vector2(from.x + along.x * t, from.y + along.y * t);
            return true;
        }

        public static Vector2 WorldToScreenPoint(Camera cam, Vector3 worldPoint) {
            return new Vector2(worldPoint.x, worldPoint.y);
        }
    }
}
