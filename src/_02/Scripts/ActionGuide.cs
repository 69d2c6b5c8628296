/*
 * On-screen key hint that shows an input action's current key and a localized description, and
 * re-renders when the language changes. Click callbacks are kept per action in a static table
 * shared by every ActionGuide. A left click runs the action's callbacks, and hovering turns the
 * text yellow only when at least one callback is registered.
 */
using System;
using System.Collections.Generic;
using R3;
using Setting;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.UI;
using ZLinq;
using Object = System.Object;

namespace _02.Scripts
{
    public class ActionGuide : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler, IPointerClickHandler
    {
        [SerializeField] private TMP_Text keyText;
        [SerializeField] private TMP_Text descriptionText;

        private InputAction _action;
        private string _descriptions;

        /// <summary>
        /// Shared by all instances, so a callback registered once for an action works on every
        /// guide showing that action.
        /// </summary>
        private static readonly Dictionary<InputAction, Action> ActionGuideDictionary = new();

        public static void AddActionCallback(InputAction action, Action callback)
        {
            // Makes sure the key exists so the += below does not throw; the entry starts as null,
            // and adding a callback to null gives just that callback.
            ActionGuideDictionary.TryAdd(action, null);

            ActionGuideDictionary[action] += callback;
        }

        public static void RemoveActionCallback(InputAction action, Action callback)
        {
            // When the last callback is removed, the entry stays with a null value, which is why
            // OnPointerEnter and OnPointerClick check for null.
            ActionGuideDictionary.TryAdd(action, null);

            ActionGuideDictionary[action] -= callback;
        }


        private void Awake()
        {
            LanguageManager.ObservableLanguage.Subscribe(_ => UpdateDisplay()).AddTo(this);
        }

        public void SetKeyGuide(InputAction action, string description)
        {
            _action = action;
            _descriptions = description;
            UpdateDisplay();
        }

        private void UpdateDisplay()
        {
            if (_action == null)
            {
                return;
            }

            // The action name is wrapped as {key:name} so InputManager.FormatText can turn it into
            // the bound key's label.
            keyText.text = InputManager.FormatText($"{{key:{_action.name}}}");
            descriptionText.text = InputManager.FormatText(LanguageManager.Text(_descriptions));
        }


        public void OnPointerEnter(PointerEventData eventData)
        {
            if (ActionGuideDictionary.TryGetValue(_action, out var callback))
            {
                if (callback != null)
                {
                    descriptionText.color = Color.yellow;
                }
            }
        }

        public void OnPointerExit(PointerEventData eventData)
        {
            descriptionText.color = Color.white;
        }

        public void OnPointerClick(PointerEventData eventData)
        {
            if (_action == null)
            {
                return;
            }

            // Clicks are ignored while any control is being rebound, so rebinding a key cannot
            // also fire the guide's action.
            if (eventData.button != PointerEventData.InputButton.Left)
            {
                return;
            }

            if (ControlSettingElement.IsRebinding)
            {
                return;
            }

            if (!ActionGuideDictionary.TryGetValue(_action, out var callback))
            {
                return;
            }

            callback?.Invoke();
        }

        private void OnDisable()
        {
            // Resets the yellow hover color so a guide reused from a pool does not come back
            // highlighted.
            OnPointerExit(default);
        }
    }
}
