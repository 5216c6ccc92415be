// Stand-in for Unity (UnityEngine.UI): selectables and buttons.
using UnityEngine.Events;
using UnityEngine.EventSystems;

namespace UnityEngine.UI {
    public partial struct ColorBlock {
        public Color normalColor { get; set; }
        public Color highlightedColor { get; set; }
        public Color pressedColor { get; set; }
        public Color selectedColor { get; set; }
        public Color disabledColor { get; set; }
        public float colorMultiplier { get; set; }
        public float fadeDuration { get; set; }
    }

    public partial class Selectable : UIBehaviour {
        /// <summary>
        /// Transition has no members in this stub, unlike Unity, which defines None, ColorTint,
        /// SpriteSwap and Animation.
        /// </summary>
        public enum Transition { }

        public Transition transition { get; set; }
        public ColorBlock colors { get; set; }
    }

    public partial class Button : Selectable {
        public partial class ButtonClickedEvent : UnityEvent { }

        private ButtonClickedEvent m_OnClick = new ButtonClickedEvent();

        public ButtonClickedEvent onClick { get => m_OnClick; set => m_OnClick = value; }
    }
}
