/*
 * Shows a DropdownSettingElement as a TextMeshPro dropdown whose option labels are localized text.
 * Initialize binds both ways. A change of the element's value, or of the language, rebuilds the
 * options and reselects the matching entry. A change of the dropdown's value writes the raw option
 * string back to the element and saves it at once. Pointer and selection events recolor the label
 * and value text and put the element's description in the control guide.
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
using ZLinq;

namespace Setting
{
    public class DropdownSettingElementUI : TMP_Dropdown, ISettingElementUI<DropdownSettingElement>
    {
        [SerializeField] protected LanguageText label;
        [SerializeField] private TMP_Text valueText;
        [SerializeField] protected Color hoverColor = Color.white;
        [SerializeField] private Color hoverOutlineColor = Color.white;
        [SerializeField] protected Color defaultColor = Color.white;
        [SerializeField] private Color defaultOutlineColor = Color.white;
        private ScrollRect _scrollRect;

        public DropdownSettingElement Element { get; private set; }

        public void Initialize(DropdownSettingElement element)
        {
            Element = element;
            label.SetKey(element.NameID);

            // ReactiveProperty emits its current value on subscribe, so the options are filled
            // right here, and the language branch re-sends the current value so the labels are
            // translated again.
            Observable.Merge(
                    element.Value.DistinctUntilChanged(),
                    LanguageManager.ObservableLanguage.Select(_ => element.Value.CurrentValue)
                )
                .Subscribe(this, (value, state) =>
                {
                    state.options = element.Options
                        .Select(option => new OptionData(LanguageManager.Text(option)))
                        .ToList();
                    // The entry is found by comparing localized text, so if two options translate
                    // to the same text the first one is selected.
                    var index = state.options.FindIndex(x => x.text == LanguageManager.Text(value));
                    state.value = index;
                })
                .AddTo(this);

            // This listener is registered after the subscription above, so the initial filling of
            // value neither writes back nor saves. The index maps straight back through
            // element.Options because the option list is built in that same order.
            onValueChanged.AddListener((index) =>
            {
                element.Value.Value = element.Options[index];
                element.Save();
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
            // Mouse hover is ignored while the gamepad is the active input, so highlighting then
            // follows selection only.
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

            if (UIControlGuide.IsExist)
                UIControlGuide.Instance.SetGuideText(Element.DescriptionID);
        }

        protected virtual void OnUnHover()
        {
            label.TextColor = defaultColor;
            valueText.color = defaultColor;

            if (UIControlGuide.IsExist)
                UIControlGuide.Instance.ClearGuideText();
        }
    }
}
