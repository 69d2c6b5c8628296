// Stand-in for UnityEngine.UI's Selectable, Button, Slider and ScrollRect: selection, clicks and value events work, drawing is held.
using System;
using UnityEngine.Events;
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    [Serializable]
    public struct Navigation
    {
        public enum Mode { None = 0, Horizontal = 1, Vertical = 2, Automatic = 3, Explicit = 4 }
        public Mode mode { get; set; }
        public Selectable selectOnUp { get; set; }
        public Selectable selectOnDown { get; set; }
    }

    public class Selectable : UIBehaviour, IPointerDownHandler, IPointerUpHandler, IPointerEnterHandler, IPointerExitHandler, ISelectHandler, IDeselectHandler
    {
        public enum Transition { None, ColorTint, SpriteSwap, Animation }

        [SerializeField] bool m_Interactable = true;
        [SerializeField] Graphic m_TargetGraphic;
        public Transition transition { get; set; } = Transition.ColorTint;
        public bool interactable { get => m_Interactable; set => m_Interactable = value; }
        public Image image { get => m_TargetGraphic as Image; set => m_TargetGraphic = value; }
        public Navigation navigation { get; set; } = new Navigation { mode = Navigation.Mode.Automatic };

        // Its graphic is the one on its own object unless one was set.
        protected override void Awake()
        {
            if (m_TargetGraphic == null) m_TargetGraphic = GetComponent<Graphic>();
        }

        // Interactable while its own flag and every enabled CanvasGroup above it allow.
        public virtual bool IsInteractable()
        {
            if (!m_Interactable) return false;
            // The walk does not stop at a group with ignoreParentGroups, whereas Unity's does, so
            // a non-interactable group above such a group still blocks here.
            for (var t = transform; t != null; t = t.parent)
                if (t.GetComponent<CanvasGroup>() is { } g && g && g.enabled && !g.interactable) return false;
            return true;
        }

        // A left press selects it; the other pointer and selection events only drive its (undrawn) tint.
        public virtual void OnPointerDown(PointerEventData eventData)
        {
            // Unlike Unity, this selects even when the navigation mode is None, and it skips
            // selecting while a selection is already in progress.
            if (eventData.button == PointerEventData.InputButton.Left && IsInteractable() && EventSystem.current != null && !EventSystem.current.alreadySelecting)
                EventSystem.current.SetSelectedGameObject(gameObject, eventData);
        }
        public virtual void OnPointerUp(PointerEventData eventData) { }
        public virtual void OnPointerEnter(PointerEventData eventData) { }
        public virtual void OnPointerExit(PointerEventData eventData) { }
        public virtual void OnSelect(BaseEventData eventData) { }
        public virtual void OnDeselect(BaseEventData eventData) { }
    }

    public class Button : Selectable, IPointerClickHandler, ISubmitHandler
    {
        [Serializable] public class ButtonClickedEvent : UnityEvent { }
        public ButtonClickedEvent onClick { get; set; } = new ButtonClickedEvent();

        void Press()
        {
            if (IsActive() && IsInteractable()) onClick.Invoke();
        }
        public virtual void OnPointerClick(PointerEventData eventData)
        {
            if (eventData.button == PointerEventData.InputButton.Left) Press();
        }
        public virtual void OnSubmit(BaseEventData eventData) => Press();
    }

    public class Slider : Selectable
    {
        [Serializable] public class SliderEvent : UnityEvent<float> { }

        [SerializeField] float m_MinValue, m_MaxValue = 1f, m_Value;
        public RectTransform fillRect { get; set; }
        public RectTransform handleRect { get; set; }
        public SliderEvent onValueChanged { get; set; } = new SliderEvent();

        public float minValue { get => m_MinValue; set { m_MinValue = value; Set(m_Value); } }
        public float maxValue { get => m_MaxValue; set { m_MaxValue = value; Set(m_Value); } }
        public virtual float value { get => m_Value; set => Set(value); }

        // The value is kept within the range; a change fires onValueChanged.
        protected virtual void Set(float input)
        {
            // fillRect and handleRect are never moved or resized, whereas Unity's Slider updates
            // them on each change.
            var v = Mathf.Clamp(input, minValue, maxValue);
            if (m_Value == v) return;
            m_Value = v;
            onValueChanged.Invoke(v);
        }
    }

    [RequireComponent(typeof(RectTransform))]
    public class ScrollRect : UIBehaviour
    {
        [Serializable] public class ScrollRectEvent : UnityEvent<Vector2> { }

        [SerializeField] RectTransform m_Viewport;
        public RectTransform content { get; set; }
        public RectTransform viewport { get => m_Viewport; set => m_Viewport = value; }
        public ScrollRectEvent onValueChanged { get; set; } = new ScrollRectEvent();
        RectTransform viewRect => m_Viewport != null ? m_Viewport : (RectTransform)transform;

        // Nothing scrolls by itself here, so there is no movement to stop.
        public void StopMovement() { }

        public float verticalNormalizedPosition { get => GetNormalizedPosition(1); set => SetNormalizedPosition(value, 1); }

        // The content's bounds in the view's space: its rect moved by its local position.
        void Bounds(int axis, out float viewMin, out float viewSize, out float contentMin, out float contentSize)
        {
            var v = viewRect.rect;
            var c = content.rect;
            viewMin = v.min[axis]; viewSize = v.size[axis];
            contentMin = c.min[axis] + content.localPosition[axis]; contentSize = c.size[axis];
        }

        float GetNormalizedPosition(int axis)
        {
            if (content == null) return 0;
            Bounds(axis, out var viewMin, out var viewSize, out var contentMin, out var contentSize);
            var hidden = contentSize - viewSize;
            if (hidden <= 0) return viewMin > contentMin ? 1 : 0;
            return (viewMin - contentMin) / hidden;
        }

        void SetNormalizedPosition(float value, int axis)
        {
            if (content == null) return;
            Bounds(axis, out var viewMin, out var viewSize, out var contentMin, out var contentSize);
            var hidden = contentSize - viewSize;
            var delta = viewMin - value * hidden - contentMin;
            if (Mathf.Abs(delta) <= 0.01f) return;
            var p = content.localPosition;
            p[axis] += delta;
            content.localPosition = p;
            // Fires at once, whereas Unity's ScrollRect reports the change from its LateUpdate.
            onValueChanged.Invoke(new Vector2(GetNormalizedPosition(0), GetNormalizedPosition(1)));
        }
    }
}
