// Stand-in for UnityEngine.EventSystems (the engine can't be had here); the host's pointer reaches the handlers through StandIn.Ui.
namespace UnityEngine.EventSystems
{
    public abstract class UIBehaviour : MonoBehaviour
    {
        public virtual bool IsActive() => isActiveAndEnabled;
    }

    public interface IEventSystemHandler { }
    public interface IPointerEnterHandler : IEventSystemHandler { void OnPointerEnter(PointerEventData eventData); }
    public interface IPointerExitHandler : IEventSystemHandler { void OnPointerExit(PointerEventData eventData); }
    public interface IPointerDownHandler : IEventSystemHandler { void OnPointerDown(PointerEventData eventData); }
    public interface IPointerUpHandler : IEventSystemHandler { void OnPointerUp(PointerEventData eventData); }
    public interface IPointerClickHandler : IEventSystemHandler { void OnPointerClick(PointerEventData eventData); }
    public interface IBeginDragHandler : IEventSystemHandler { void OnBeginDrag(PointerEventData eventData); }
    public interface IDragHandler : IEventSystemHandler { void OnDrag(PointerEventData eventData); }
    public interface IEndDragHandler : IEventSystemHandler { void OnEndDrag(PointerEventData eventData); }

    public class PointerEventData
    {
        public enum InputButton { Left, Right, Middle }
        public InputButton button;
        public Vector2 position, delta, pressPosition;
        public int clickCount;
        public GameObject pointerEnter, pointerPress, pointerDrag;
        internal GameObject pointerClick;
        public bool dragging, eligibleForClick;
        // Screen-space overlay canvases need no camera.
        public Camera pressEventCamera => null;
    }

    // The scene's one event system, made when first asked for; its Update passes the host's mouse on.
    public class EventSystem : UIBehaviour
    {
        static EventSystem _current;
        GameObject _selected;
        /// <summary>
        /// Made on first access in this stub; Unity's EventSystem.current is null until an enabled
        /// EventSystem exists in the scene.
        /// </summary>
        public static EventSystem current => _current ? _current : _current = new GameObject("EventSystem").AddComponent<EventSystem>();
        public GameObject currentSelectedGameObject => _selected;
        public void SetSelectedGameObject(GameObject g)
        {
            if (g == _selected) return;
            var old = _selected;
            _selected = g;
            if (old) foreach (var s in old.GetComponents<UI.Selectable>()) s.Selected(false);
            if (g) foreach (var s in g.GetComponents<UI.Selectable>()) s.Selected(true);
        }
        void Update() => StandIn.Ui.Pointer();
    }
}
