// Stand-in for Unity (UnityEngine.UI): graphics (Image, RawImage, masks, mesh effects); they hold their values, nothing is drawn.
using System.Collections.Generic;
using UnityEngine.EventSystems;

namespace UnityEngine.UI {
    public partial class Graphic : UIBehaviour {
        protected static Texture2D s_WhiteTexture;

        private Color m_Color = Color.white;
        [System.NonSerialized] private VertexHelper vertexHelper;

        /// <summary>
        /// Setting color only stores it here; Unity also marks the vertices dirty when the colour
        /// changes.
        /// </summary>
        public virtual Color color { get => m_Color; set => m_Color = value; }
        /// <summary>
        /// An unset material reads as null here, where Unity returns the default material.
        /// </summary>
        public virtual Material material { get; set; }
        public virtual Texture mainTexture => s_WhiteTexture;
        public bool raycastTarget { get; set; } = true;
        public RectTransform rectTransform => transform as RectTransform;

        // Vertices count as rebuilt at once: the mesh is filled through OnPopulateMesh and kept.
        public virtual void SetVerticesDirty() {
            vertexHelper ??= new VertexHelper();
            OnPopulateMesh(vertexHelper);
        }

        protected virtual void OnPopulateMesh(VertexHelper vh) {
            vh.Clear();
        }
    }

    public partial class MaskableGraphic : Graphic { }

    public partial class Image : MaskableGraphic {
        public enum Type {
            Simple,
            Sliced,
            Filled
        }

        public enum FillMethod {
            Radial360
        }

        public enum Origin360 {
            Bottom,
            Top
        }

        public Sprite sprite { get; set; }
        public Type type { get; set; }
        public FillMethod fillMethod { get; set; }
        public float fillAmount { get => m_FillAmount; set => m_FillAmount = Mathf.Clamp01(value); }
        public int fillOrigin { get; set; }
        public bool fillClockwise { get; set; }
        public bool fillCenter { get; set; }
        public bool preserveAspect { get; set; }
        public float pixelsPerUnitMultiplier { get; set; } = 1f;
        public override Texture mainTexture => sprite != null ? sprite.texture : s_WhiteTexture;

        private float m_FillAmount = 1f;
    }

    public partial class RawImage : MaskableGraphic {
        public Texture texture { get; set; }
        public Rect uvRect { get; set; } = new Rect(0f, 0f, 1f, 1f);
        public override Texture mainTexture => texture != null ? texture : s_WhiteTexture;
    }

    public partial class Mask : UIBehaviour {
        public bool showMaskGraphic { get; set; } = true;
    }

    public partial class Shadow : UIBehaviour {
        /// <summary>
        /// Both default to zero here; Unity's Shadow starts with half-transparent black and a
        /// distance of (1, -1).
        /// </summary>
        public Color effectColor { get; set; }
        public Vector2 effectDistance { get; set; }
    }

    // Holds the vertices and triangle indices a graphic writes in OnPopulateMesh.
    public partial class VertexHelper {
        private readonly List<UIVertex> vertices = new List<UIVertex>();
        private readonly List<int> indices = new List<int>();

        public void Clear() {
            vertices.Clear();
            indices.Clear();
        }

        public void AddUIVertexStream(List<UIVertex> verts, List<int> indices) {
            int start = vertices.Count;
            if (verts != null) vertices.AddRange(verts);
            if (indices == null) return;
            foreach (int i in indices) this.indices.Add(start + i);
        }
    }
}
