/*
 * Language choice button for the settings screen. Initialize binds it to one LanguageCode, and
 * submit or click makes that the active language. Hover, selection and the language-change
 * subscription all end in UpdateUI, which picks the label color.
 */
using R3;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace _02.Scripts
{
    public class ButtonSettingElementUI : Selectable, ISubmitHandler, IPointerClickHandler
    {
        [SerializeField] protected LanguageText label;

        [SerializeField] protected Color hoverColor = Color.white;
        [SerializeField] protected Color defaultColor = Color.white;
        [SerializeField] protected Color selectedColor = Color.white;

        private bool _isSelected;
        private LanguageCode _languageCode;

        public void Initialize(LanguageCode languageCode)
        {
            _languageCode = languageCode;
            // For example, a code value X gives the label key "Settings_X".
            label.SetKey($"Settings_{languageCode}");
        }

        protected override void Awake()
        {
            base.Awake();

            // Turns off Selectable's own tint, so the label color set here is the only visual
            // feedback.
            transition = Transition.None;

            LanguageManager.ObservableLanguage.Subscribe(_ => UpdateUI()).AddTo(this);
        }

        public override void OnPointerEnter(PointerEventData eventData)
        {
            // Pointer hover is ignored in gamepad mode, so a stray mouse position cannot move the
            // highlight; OnSelect and OnDeselect still handle navigation.
            if (InputManager.InputType.Value == InputType.Gamepad)
            {
                return;
            }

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
            {
                return;
            }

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
            // This color is overwritten by UpdateUI below when this button's language is the
            // active one.
            label.TextColor = hoverColor;
            _isSelected = true;

            UpdateUI();
        }

        protected virtual void OnUnHover()
        {
            label.TextColor = defaultColor;
            _isSelected = false;
            UpdateUI();
        }

        protected override void OnDisable()
        {
            base.OnDisable();

            OnUnHover();
        }

        private void UpdateUI()
        {
            // The active language always shows selectedColor; otherwise hover or selection gives
            // hoverColor, and anything else gives defaultColor.
            label.TextColor = _languageCode == LanguageManager.Language
                ? selectedColor
                :
                _isSelected ? hoverColor : defaultColor;
        }

        public void OnSubmit(BaseEventData eventData)
        {
            // Other buttons recolor through their own ObservableLanguage subscriptions when the
            // language changes.
            LanguageManager.SetLanguage(_languageCode.ToString());
        }

        public void OnPointerClick(PointerEventData eventData)
        {
            LanguageManager.SetLanguage(_languageCode.ToString());
        }
    }
}
