/*
 * Base for setting rows built on Selectable: it stores the bound element, sets the label's
 * localization key, and drives highlighting by hand. Selection or mouse hover calls OnHover, which
 * colors the label and shows the element's description in the control guide. Deselection or mouse
 * exit calls OnUnHover, which restores the default color and clears the guide. Subclasses extend
 * Initialize, OnHover and OnUnHover for their own widgets.
 */
using _02.Scripts;
using R3;
using R3.Triggers;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace Setting
{
    public abstract class SettingElementUI<T> : Selectable , ISettingElementUI<T> where T : ISettingElement
    {
        [SerializeField] protected LanguageText label;
        [SerializeField] protected Color hoverColor = Color.white;
        [SerializeField] private Color hoverOutlineColor = Color.white;
        [SerializeField] protected Color defaultColor = Color.white;
        [SerializeField] private Color defaultOutlineColor = Color.white;
        public T Element { get; private set; }
        public virtual void Initialize(T element)
        {
            Element = element;
            label.SetKey(element.NameID);
        }

        protected override void Awake()
        {
            base.Awake();
            // With no built-in tint or sprite swap, only OnHover and OnUnHover change the row's
            // look.
            transition = Transition.None;
        }

        public override void OnPointerEnter(PointerEventData eventData)
        {
            // Pointer events are skipped for gamepad input, so highlighting there follows
            // selection only.
            if (InputManager.InputType.Value == InputType.Gamepad)
                return;
            base.OnPointerEnter(eventData);
            OnHover();
            
        }

        public override void OnSelect(BaseEventData eventData)
        {
            base.OnSelect(eventData);
            OnHover();
        }

        public override void OnPointerExit(PointerEventData eventData)
        {
            if (InputManager.InputType.Value == InputType.Gamepad)
                return;
            base.OnPointerExit(eventData);
            OnUnHover();
        }


        public override void OnDeselect(BaseEventData eventData)
        {

            base.OnDeselect(eventData);
            OnUnHover();
        }

        protected virtual void OnHover()
        {
            label.TextColor = hoverColor;
            
            // If the row is hovered before Initialize, Element is null and the guide receives an
            // empty string.
            if(UIControlGuide.IsExist)
                UIControlGuide.Instance.SetGuideText(Element?.DescriptionID ?? string.Empty);
        }

        protected virtual void OnUnHover()
        {
            label.TextColor = defaultColor;
            
            if(UIControlGuide.IsExist)
                UIControlGuide.Instance.ClearGuideText();
        }
    }
}
