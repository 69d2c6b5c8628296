/*
 * Forwards pointer clicks to a caller-assigned OnClick delegate and dims the assigned image while
 * the pointer hovers over it, restoring full opacity on exit.
 */
using System;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace Setting
{
    public class BoolSettingButton : MonoBehaviour,  IPointerClickHandler, IPointerEnterHandler, IPointerExitHandler
    {
        [SerializeField] public Image image;
        
        public Action OnClick;
        
        public void OnPointerClick(PointerEventData eventData) => OnClick?.Invoke();
        /// <summary>
        /// Only alpha changes; the current RGB is copied in, so a tint set elsewhere survives
        /// hovering.
        /// </summary>
        public void OnPointerEnter(PointerEventData eventData) => image.color = new Color(image.color.r, image.color.g, image.color.b, 0.5f);
        public void OnPointerExit(PointerEventData eventData) => image.color = new Color(image.color.r, image.color.g, image.color.b, 1f);
    }
}
