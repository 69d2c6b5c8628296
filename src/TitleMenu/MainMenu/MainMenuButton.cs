/*
 * Forwards the submit stream of the SelectableProxy on the same object into an inspector
 * UnityEvent.
 */
using R3;
using UnityEngine;
using UnityEngine.Events;

namespace TitleMenu.MainMenu
{
    [RequireComponent(typeof(SelectableProxy))]
    public class MainMenuButton : MonoBehaviour
    {
        public UnityEvent onSubmitEvent;
        private SelectableProxy _selectableProxy;
        
        private void Awake()
        {
            _selectableProxy = GetComponent<SelectableProxy>();
        }

        private void Start()
        {
            // Subscribed in Start, after Awake has cached the proxy that RequireComponent
            // guarantees is present.
            _selectableProxy!.OnSubmitEvent.Subscribe(this, (_, state) =>
            {
                state.onSubmitEvent.Invoke();
            });
        }
    }
}
