/*
 * Runs the settings canvas while it is open. On enable it pushes its managed UI entry onto the UI
 * stack, adds Submit and Reset hints to the control guide and sets the static IsOpened flag; on
 * disable it removes the hints and clears the flag. Closing arrives through the managed UI's
 * OnHide callback, which deactivates the canvas and saves the settings. Reset comes either from
 * clicking the Reset guide or from pressing the Reset action while no control is being rebound,
 * and it asks for confirmation in a modal first.
 */
using Setting;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace _02.Scripts
{
    public class SettingCanvas : MonoBehaviour
    {
        public static bool IsOpened { get; private set; }

        private Canvas _canvas;
        private ManagedUIWithCallback _managedUI;
        private SelectableGroup _selectableGroup;
        /// <summary>
        /// True from the moment the reset confirmation modal is requested until its confirm or
        /// cancel callback runs; while set, further reset requests are ignored so modals do not
        /// stack.
        /// </summary>
        private bool _isResetModal;

        private void Awake()
        {
            _canvas = GetComponent<Canvas>();
            _selectableGroup = GetComponent<SelectableGroup>();
            SceneManager.sceneLoaded += SceneLoaded;

            _managedUI = new ManagedUIWithCallback(transform);
            _managedUI.OnHide += Hide;
            // Close requests are answered with this object's own active state.
            _managedUI.OnCloseRequest += () => gameObject.activeSelf;
            _managedUI.OnOutOfFocus += OutOfFocus;
        }

        private void OutOfFocus()
        {
            _selectableGroup.SetEnabled(false);
        }

        private void SceneLoaded(Scene scene, LoadSceneMode mode)
        {
            // Only an active canvas pops the stack on scene load, so an inactive settings canvas
            // leaves other entries alone.
            if (gameObject.activeInHierarchy)
            {
                UIStackManager.PopUI();
            }
        }

        private void OnEnable()
        {
            UIStackManager.PushUI(_managedUI);

            if (UIControlGuide.IsExist)
            {
                UIControlGuide.Instance.AddGuide(Controls.Instance.UI.Submit, "UI_ControlSubmit");
            }
            if (UIControlGuide.IsExist)
            {
                UIControlGuide.Instance.AddGuide(Controls.Instance.UI.Reset, "UI_ControlReset", OnResetPerformed);
            }

            IsOpened = true;
        }

        private void OnDisable()
        {
            if (UIControlGuide.IsExist)
            {
                UIControlGuide.Instance.RemoveGuide(Controls.Instance.UI.Submit, "UI_ControlSubmit");
            }
            if (UIControlGuide.IsExist)
            {
                UIControlGuide.Instance.RemoveGuide(Controls.Instance.UI.Reset, "UI_ControlReset", OnResetPerformed);
            }

            IsOpened = false;
        }

        private void Hide()
        {
            gameObject.SetActive(false);

            // Settings are written each time the canvas is hidden through the managed UI.
            Settings.Save();
        }

        private void Update()
        {
            // While a control is being rebound, the Reset key press is left to the rebinding step
            // and does not open the reset modal.
            var isRebinding = ControlSettingElement.IsRebinding;

            if (!isRebinding)
            {
                if (Controls.Instance.UI.Reset.WasPressedThisFrame())
                {
                    OnResetPerformed();
                }
            }
        }

        private void OnResetPerformed()
        {
            if (_isResetModal)
            {
                return;
            }

            _isResetModal = true;

            // The cancel callback clears the flag so that reset can be requested again after the
            // modal is dismissed.
            ModalManager.ShowModal("Settings_ResetCheck", ResetSettings, () => _isResetModal = false);
        }

        private void ResetSettings()
        {
            _isResetModal = false;
            
            Settings.Reset();
        }

        private void OnDestroy()
        {
            // Unsubscribing from sceneLoaded matters because the handler is static and would
            // otherwise keep calling into this destroyed component.
            UIStackManager.UnregisterUI(_managedUI);
            
            SceneManager.sceneLoaded -= SceneLoaded;
        }
    }
}
