// Stand-in for UnityEngine.UI (uGUI) and the Canvas types (the engine can't be had here); nothing is drawn.
using System.Collections.Generic;
using UnityEngine.Events;
using UnityEngine.EventSystems;

namespace UnityEngine
{
    public enum RenderMode { ScreenSpaceOverlay, ScreenSpaceCamera, WorldSpace }

    public class Canvas : Behaviour
    {
        public RenderMode renderMode;
        public Camera worldCamera;
        public float scaleFactor = 1f;
        public Canvas rootCanvas
        {
            get
            {
                var r = this;
                for (var t = transform.parent; t != null; t = t.parent) r = t.GetComponent<Canvas>() ?? r;
                return r;
            }
        }
    }

    public class CanvasGroup : Behaviour
    {
        public float alpha = 1f;
        public bool interactable = true, blocksRaycasts = true;
    }

    public class CanvasRenderer : Component { }
}

namespace UnityEngine.UI
{
    public class Graphic : UIBehaviour
    {
        public Color color = Color.white;
        public bool raycastTarget = true;
        public Material material;
        public RectTransform rectTransform => transform as RectTransform;
        /// <summary>
        /// Marking vertices dirty does nothing in this stub. The base OnPopulateMesh only clears,
        /// unlike Unity, whose Graphic fills a quad for its rect and color.
        /// </summary>
        public virtual void SetVerticesDirty() { }
        protected virtual void OnPopulateMesh(VertexHelper vh) => vh.Clear();
    }

    public class MaskableGraphic : Graphic { }

    public class VertexHelper
    {
        readonly List<Vector3> _v = new List<Vector3>();
        readonly List<int> _i = new List<int>();
        public int currentVertCount => _v.Count;
        public void Clear() { _v.Clear(); _i.Clear(); }
        /// <summary>
        /// Color and uv0 are dropped here, and only the position is kept, while Unity's
        /// VertexHelper stores all three.
        /// </summary>
        public void AddVert(Vector3 position, Color32 color, Vector2 uv0) => _v.Add(position);
        public void AddTriangle(int a, int b, int c) => _i.AddRange(new[] { a, b, c });
    }

    public class Image : MaskableGraphic
    {
        public enum Type { Simple, Sliced, Tiled, Filled }
        public Sprite sprite;
        public Type type;
        public bool preserveAspect;
    }

    public class RawImage : MaskableGraphic
    {
        public Texture texture;
        public Rect uvRect = new Rect(0f, 0f, 1f, 1f);
    }

    public struct ColorBlock
    {
        public Color normalColor, highlightedColor, pressedColor, selectedColor, disabledColor;
        public float colorMultiplier, fadeDuration;
    }

    public struct Navigation
    {
        public enum Mode { None = 0, Horizontal = 1, Vertical = 2, Automatic = 3, Explicit = 4 }
        public Mode mode;
    }

    public class Selectable : UIBehaviour, IPointerDownHandler
    {
        public enum Transition { None, ColorTint, SpriteSwap, Animation }
        public Transition transition = Transition.ColorTint;
        public Graphic targetGraphic;
        public ColorBlock colors;
        public Navigation navigation = new Navigation { mode = Navigation.Mode.Automatic };
        public bool interactable = true;

        // Turned off by its own flag or by any canvas group above it.
        public virtual bool IsInteractable()
        {
            if (!interactable) return false;
            for (var t = transform; t != null; t = t.parent)
                foreach (var g in t.GetComponents<CanvasGroup>()) if (g.enabled && !g.interactable) return false;
            return true;
        }
        /// <summary>
        /// This throws when there is no current EventSystem, while Unity's Selectable.Select
        /// returns early in that case or while a selection is already under way.
        /// </summary>
        public virtual void Select() => EventSystem.current.SetSelectedGameObject(gameObject);
        internal virtual void Selected(bool on) { }
        public virtual void OnPointerDown(PointerEventData e)
        {
            if (e.button == PointerEventData.InputButton.Left && IsInteractable() && navigation.mode != Navigation.Mode.None) Select();
        }
    }

    public class Button : Selectable, IPointerClickHandler
    {
        public class ButtonClickedEvent : UnityEvent { }
        public ButtonClickedEvent onClick = new ButtonClickedEvent();
        public void OnPointerClick(PointerEventData e)
        {
            if (e.button == PointerEventData.InputButton.Left && IsActive() && IsInteractable()) onClick.Invoke();
        }
    }

    public class Scrollbar : Selectable
    {
        public enum Direction { LeftToRight, RightToLeft, BottomToTop, TopToBottom }
        public RectTransform handleRect;
        public Direction direction;
    }

    /// <summary>
    /// This ScrollRect takes no drag or scroll-wheel events, unlike Unity's, which moves the
    /// content on them. Only verticalNormalizedPosition moves the content here.
    /// </summary>
    public class ScrollRect : UIBehaviour
    {
        public enum MovementType { Unrestricted, Elastic, Clamped }
        public enum ScrollbarVisibility { Permanent, AutoHide, AutoHideAndExpandViewport }
        public RectTransform content, viewport;
        public bool horizontal = true, vertical = true;
        public MovementType movementType = MovementType.Elastic;
        public float scrollSensitivity = 1f;
        public Scrollbar verticalScrollbar;
        public ScrollbarVisibility verticalScrollbarVisibility;

        // 1 shows the top of the content, 0 its bottom; setting it moves the content.
        public float verticalNormalizedPosition
        {
            get { Span(out float c, out float v, out float room); return room > 0f ? (v - c) / room : v > c ? 1f : 0f; }
            set
            {
                Span(out float c, out float v, out float room);
                content.anchoredPosition += new Vector2(0f, (v - value * room - c) / content.lossyScale.y);
            }
        }
        // World bottoms of the content and the view, and how far the content can move.
        void Span(out float content, out float view, out float room)
        {
            var a = new Vector3[4];
            var b = new Vector3[4];
            this.content.GetWorldCorners(a);
            (viewport ?? (RectTransform)transform).GetWorldCorners(b);
            content = a[0].y; view = b[0].y;
            room = a[1].y - a[0].y - (b[1].y - b[0].y);
        }
    }

    public class RectMask2D : UIBehaviour { }

    public abstract class LayoutGroup : UIBehaviour { }

    public class ContentSizeFitter : UIBehaviour { }

    public class Outline : UIBehaviour
    {
        public Color effectColor = new Color(0f, 0f, 0f, 0.5f);
        public Vector2 effectDistance = new Vector2(1f, -1f);
    }
}
