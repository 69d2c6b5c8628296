/*
 * Shows a FloatSettingElement as a Unity Slider with a whole-number text readout. Initialize
 * mirrors the element's value into the slider and text, adopts the element's range, then forwards
 * slider moves back into the element. Hover and selection recolor the label, text, fill and handle
 * images and show the element's description in the control guide.
 */
using System;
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
    public class FloatSettingElementUI : Slider, ISettingElementUI<FloatSettingElement>
    {
        [SerializeField] protected LanguageText label;
        [SerializeField] protected Color hoverColor = Color.white;
        [SerializeField] private Color hoverOutlineColor = Color.white;
        [SerializeField] protected Color defaultColor = Color.white;
        [SerializeField] private Color defaultOutlineColor = Color.white;
        [SerializeField] private TMP_Text valueText;

        public FloatSettingElement Element { get; private set; }

        private ScrollRect _scrollRect;

        public void Initialize(FloatSettingElement element)
        {
            Element = element;
            label.SetKey(element.NameID);
            
            // This fires at once with the current value, before the range is copied below, so the
            // slider still clamps against whatever range it had. With a 0 to 1 range, 80 would be
            // held at 1, which is why value is assigned again after minValue and maxValue.
            element.Value.DistinctUntilChanged().Subscribe(this, (value, state) =>
            {
                state.value = value;
                // F0 rounds to no decimals, so 79.6 shows as 80.
                state.valueText.text = value.ToString("F0");
            }).AddTo(this);
            minValue = element.MinValue;
            maxValue = element.MaxValue;
            this.value = element.Value.Value;
            // Added last so the assignments above do not echo back. Unlike the dropdown, this
            // listener does not call Save.
            onValueChanged.AddListener((value) =>
            {
                element.Value.Value = value;
            });
        }
        
        protected override void Awake()
        {
            base.Awake();
            transition = Transition.None;
            _scrollRect = GetComponentInParent<ScrollRect>();
        }
        
        public override void OnPointerEnter(PointerEventData eventData)
        {
            // Mouse hover is ignored while the gamepad is the active input type.
            if (InputManager.InputType.Value == InputType.Gamepad)
                return;
            base.OnPointerEnter(eventData);
            OnHover();
            
        }

        protected override void OnDisable()
        {
            base.OnDisable();
            OnUnHover();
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
            
            valueText.color = hoverColor;
            // Expects Image components on both the fill rect and the handle rect.
            fillRect.GetComponent<Image>().color = hoverColor;
            handleRect.GetComponent<Image>().color = hoverColor;
            if (UIControlGuide.IsExist)
                UIControlGuide.Instance.SetGuideText(Element.DescriptionID);
        }

        protected virtual void OnUnHover()
        {
            label.TextColor = defaultColor;
            valueText.color = defaultColor;
            
            fillRect.GetComponent<Image>().color = defaultColor;
            handleRect.GetComponent<Image>().color = defaultColor;

            if (UIControlGuide.IsExist)
                UIControlGuide.Instance.ClearGuideText();
        }
    }
}
