/*
 * Raises an inspector event when the UI submit button is pressed, as long as this object is active
 * in the hierarchy. While enabled, it also lists the submit action in the on-screen control guide.
 */
using _02.Scripts;
using _02.Scripts.Util;
using R3;
using UnityEngine;
using UnityEngine.Events;

namespace TitleMenu.MainMenu
{
    public class GlobalSubmitHandler : MonoBehaviour
    {
        public UnityEvent onSubmitEvent = new();

        [SerializeField]
        private string actionName = "UI_ControlSubmit";
        
        private void Awake()
        {   
            // Subscribed once for the component's lifetime and disposed with it, not per enable,
            // so OnSubmit has to filter out inactive states. Passing this as state avoids a
            // capturing closure.
            Controls.Instance.UI.Submit.ButtonDownAsObservable().Subscribe(this, (_, state) =>
            {
                state.OnSubmit();
            })
            .AddTo(this);
        }

        private void OnEnable()
        {
            if (UIControlGuide.IsExist)
            {
                UIControlGuide.Instance.AddGuide(Controls.Instance.UI.Submit, actionName);
            }
        }
        
        private void OnDisable()
        {
            if (UIControlGuide.IsExist)
            {
                UIControlGuide.Instance.RemoveGuide(Controls.Instance.UI.Submit, actionName);
            }
        }

        /// <summary>
        /// activeInHierarchy also accounts for the parents' active flags.
        /// </summary>
        private void OnSubmit()
        {
            if (gameObject.activeInHierarchy)
            {
                onSubmitEvent.Invoke();
            }
        }
    }
}
