/*
 * Base class for menu buttons: on Start it finds the required UISelectableFlat and routes that
 * component's submit event to the subclass's OnSubmit.
 */
using _02.Scripts.Lobby;
using Mirror;
using UnityEngine;
using UnityEngine.EventSystems;

namespace _02.Scripts.GameMenu
{
    [RequireComponent(typeof(UISelectableFlat))]
    public abstract class UIFlatButton : MonoBehaviour
    {
        private UISelectableFlat _selectable;
        
        /// <summary>
        /// Subclasses that override Start must call base.Start, or OnSubmit is never wired.
        /// </summary>
        protected virtual void Start()
        {
            _selectable = GetComponent<UISelectableFlat>();
            _selectable.OnSubmitEvent += OnSubmit;
        }

        protected abstract void OnSubmit();
    }
}
