/*
 * Tab button for a settings category that reports clicks through OnClick and shows whether it is
 * selected.
 */
using System;
using DG.Tweening;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace _02.Scripts
{
    public class CategoryButton : MonoBehaviour, IPointerClickHandler
    {
        public Action OnClick;

        private bool _isSelected;

        [SerializeField] private Image background;
        [SerializeField] private Color defaultColor = Color.white;
        [SerializeField] private Color hoverColor = Color.white;

        public void OnPointerClick(PointerEventData eventData)
        {
            OnClick?.Invoke();
        }

        public void SetSelected(bool isSelected)
        {
            // Skipping a repeated state avoids replaying the scale pop when the same category is
            // selected again.
            if (_isSelected == isSelected)
            {
                return;
            }

            _isSelected = isSelected;
            background.color = isSelected ? hoverColor : defaultColor;
            // Pops from 1.1 back down to 1 over 0.2 seconds.
            transform.DOScale(1, 0.2f).From(1.1f).SetEase(Ease.OutBack);
        }
    }
}
