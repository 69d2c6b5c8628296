/*
 * Displays a control's key text for one serialized input type as a read-only row, with the value
 * text following the label's hover and default colors.
 */
using _02.Scripts;
using TMPro;
using UnityEngine;

namespace Setting
{
    public class ReadOnlyControlSettingElementUI : SettingElementUI<ReadOnlyControlSettingElement>
    {
        [SerializeField] private TMP_Text valueText;
        [SerializeField] private InputType _inputType;

        public override void Initialize(ReadOnlyControlSettingElement element)
        {
            base.Initialize(element);
            
            // Builds a {key:...} template from the action name and lets InputManager resolve it
            // for _inputType. For example, an action named Attack gives {key:Attack}.
            valueText.text = InputManager.FormatText("{key:" + element.Action.name + "}", _inputType);
        }

        /// <summary>
        /// The base class has no OnDisable override, so this one resets the colors when the row is
        /// disabled.
        /// </summary>
        protected override void OnDisable()
        {
            base.OnDisable();
            OnUnHover();
        }
        
        protected override void OnHover()
        {
            base.OnHover();
            valueText.color = hoverColor;
            if(UIControlGuide.IsExist)
                UIControlGuide.Instance.SetGuideText(Element.DescriptionID);
        }

        protected override void OnUnHover()
        {
            base.OnUnHover();
            valueText.color = defaultColor;
            if (UIControlGuide.IsExist)
                UIControlGuide.Instance.ClearGuideText();
        }
    }
}
