/*
 * Shows the current binding of a ControlSettingElement as text and starts an interactive rebind on
 * click or submit. The label is refreshed whenever InputManager.OnCacheUpdated fires. That
 * subscription is opened in Initialize or OnEnable and disposed in OnDisable. Disabling the row
 * during a rebind cancels it.
 */
using System;
using _02.Scripts;
using Cysharp.Threading.Tasks;
using Mirror;
using R3;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.Controls;

namespace Setting
{
    public class ControlSettingElementUI : SettingElementUI<ControlSettingElement>, ISubmitHandler,
        IPointerClickHandler
    {
        [SerializeField] TMP_Text valueText;

        IDisposable _subscription;

        public override void Initialize(ControlSettingElement element)
        {
            base.Initialize(element);

            // ??= keeps Initialize and OnEnable from subscribing twice when both run before a
            // disable.
            _subscription ??= InputManager.OnCacheUpdated.Subscribe(OnInputUpdated);
            OnInputUpdated(Unit.Default);
        }

        protected override void OnEnable()
        {
            base.OnEnable();
            _subscription ??= InputManager.OnCacheUpdated.Subscribe(OnInputUpdated);
            OnInputUpdated(Unit.Default);
        }

        void OnInputUpdated(Unit _)
        {
            // Any group other than "PC" is shown with gamepad glyphs; the "{key:ActionName}"
            // placeholder is filled in by InputManager.
            var inputType = Element.Group == "PC" ? InputType.KeyboardAndMouse : InputType.Gamepad;
            var text = InputManager.FormatText($"{{key:{Element.Action.name}}}", inputType);

            if (UIControlGuide.IsExist)
            {
                // Every label refresh removes the cancel hint that RebindAsync adds, including the
                // refresh that follows the end of a rebind.
                UIControlGuide.Instance.RemoveGuide(Controls.Instance.UI.CopyLobbyCode, "UI_Cancel");
            }
            valueText.text = text;
        }

        protected override void OnHover()
        {
            base.OnHover();
            valueText.color = hoverColor;
        }

        protected override void OnUnHover()
        {
            base.OnUnHover();
            valueText.color = defaultColor;
        }

        protected override void OnDisable()
        {
            base.OnDisable();
            OnUnHover();
            _subscription?.Dispose();
            _subscription = null;
            // Cancelling makes Rebind finish and restore input instead of waiting for a key while
            // the row is hidden.
            if (ControlSettingElement.IsRebinding)
            {
                ControlSettingElement.CancelCurrentRebind();
            }
        }

        public void OnSubmit(BaseEventData eventData)
        {
            RebindAsync().Forget();
        }

        async UniTask RebindAsync()
        {
            // Ignored while any rebind runs. The prompt text stays until the next cache update
            // rewrites the label.
            if (ControlSettingElement.IsRebinding) return;

            valueText.text = LanguageManager.Text("Setting_PressAnyKey");
            
            // The cancel hint is only added when the current input is a gamepad.
            if (UIControlGuide.IsExist && InputManager.InputType.CurrentValue == InputType.Gamepad)
            {
                UIControlGuide.Instance.AddGuide(Controls.Instance.UI.CopyLobbyCode, "UI_Cancel");
            }
            await Element.Rebind();
        }

        public void OnPointerClick(PointerEventData eventData)
        {
            RebindAsync().Forget();
        }
    }
}
