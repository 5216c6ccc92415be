// Stand-in for Unity (UnityEngine.UI): layout components and the canvas scaler, plain holders (no layout is run).
using UnityEngine.EventSystems;

namespace UnityEngine.UI {
    public partial class LayoutElement : UIBehaviour {
        public bool ignoreLayout { get; set; }
        /// <summary>
        /// These sizes default to 0 here, while Unity's LayoutElement starts each of them at -1,
        /// which it treats as unset.
        /// </summary>
        public float minWidth { get; set; }
        public float minHeight { get; set; }
        public float preferredWidth { get; set; }
        public float preferredHeight { get; set; }
        public float flexibleWidth { get; set; }
        public float flexibleHeight { get; set; }
    }

    public abstract partial class LayoutGroup : UIBehaviour {
        public RectOffset padding { get; set; } = new RectOffset();
        public TextAnchor childAlignment { get; set; }
    }

    public abstract partial class HorizontalOrVerticalLayoutGroup : LayoutGroup {
        public float spacing { get; set; }
        public bool childControlWidth { get; set; }
        public bool childControlHeight { get; set; }
        public bool childForceExpandWidth { get; set; }
        public bool childForceExpandHeight { get; set; }
    }

    public partial class HorizontalLayoutGroup : HorizontalOrVerticalLayoutGroup {
    }

    public partial class VerticalLayoutGroup : HorizontalOrVerticalLayoutGroup {
    }

    public partial class GridLayoutGroup : LayoutGroup {
        public Vector2 cellSize { get; set; }
        public Vector2 spacing { get; set; }
    }

    public partial class AspectRatioFitter : UIBehaviour {
    }

    public partial class CanvasScaler : UIBehaviour {
        public enum ScaleMode {
            ConstantPixelSize,
            ScaleWithScreenSize
        }

        public enum ScreenMatchMode {
            MatchWidthOrHeight
        }

        public ScaleMode uiScaleMode { get; set; }
        public Vector2 referenceResolution { get; set; }
        public ScreenMatchMode screenMatchMode { get; set; }
        public float matchWidthOrHeight { get; set; }
    }
}
