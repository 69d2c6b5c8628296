/*
 * Forwards pointer hover on a stigma slot to the shared HoverUI singleton and to the slot's
 * StigmaUI. It shows the tooltip on enter and hides it on exit or when the element is disabled.
 */
using _02.Scripts.UI;
using ObservableCollections;
using R3;
using TMPro;
using UI.PlaySettingsUI.ChatUI;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.Serialization;
using UnityEngine.UI;


namespace Scripts.UI
{
    public class StigmaHoverElement : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler
    {
        [SerializeField] private StigmaUI stigmaUI;

        public void OnPointerEnter(PointerEventData eventData)
        {
            // The tooltip opens only when the slot's Stigma reference is truthy, but the hover
            // state is still set either way.
            if(stigmaUI.Stigma)
                MonoSingleton<HoverUI>.Instance.Show(stigmaUI.Stigma);

            stigmaUI.Hover(true);
        }


        public void OnPointerExit(PointerEventData eventData)
        {
            MonoSingleton<HoverUI>.Instance.Hide();
            
            stigmaUI.Hover(false);
        }

        /// <summary>
        /// Hiding on disable means that a slot switched off under the pointer, which then receives
        /// no exit event, does not leave the tooltip open.
        /// </summary>
        private void OnDisable()
        {
            MonoSingleton<HoverUI>.Instance.Hide();
            
            stigmaUI.Hover(false);
        }
    }
}
