// Stand-in for Unity (UnityEngine UI module): canvases, canvas groups and the UI value types.
namespace UnityEngine {
    public enum RenderMode {
        ScreenSpaceOverlay,
        ScreenSpaceCamera,
        WorldSpace
    }

    /// <summary>
    /// Declares no values in this stub, unlike Unity, whose TextAnchor names nine anchor positions.
    /// </summary>
    public enum TextAnchor { }

    public partial class Canvas : Behaviour {
        private RenderMode mode;

        public RenderMode renderMode {
            get => mode;
            set {
                mode = value;
                if (transform is RectTransform rt) rt.SyncScreenCanvas();
            }
        }
        public int sortingOrder { get; set; }
        public bool pixelPerfect { get; set; }
        public Camera worldCamera { get; set; }
        public float planeDistance { get; set; } = 100f;
        // The stand-in's screen-space canvases are laid out 1:1 in screen pixels.
        public float scaleFactor { get => 1f; set { } }

        // The outermost canvas above this one (itself when there is none).
        public Canvas rootCanvas {
            get {
                Canvas root = this;
                for (Transform t = transform.parent; t != null; t = t.parent) {
                    Canvas c = t.GetComponent<Canvas>();
                    if (c != null) root = c;
                }
                return root;
            }
        }
    }

    public partial class CanvasGroup : Behaviour {
        public float alpha { get; set; } = 1f;
        public bool interactable { get; set; } = true;
        public bool blocksRaycasts { get; set; } = true;
    }

    public partial class CanvasRenderer : Component { }

    public partial struct UIVertex {
        public Vector3 position;
        public Color32 color;
        public Vector2 uv0;

        public static UIVertex simpleVert = new UIVertex { color = new Color32(255, 255, 255, 255) };
    }
}
