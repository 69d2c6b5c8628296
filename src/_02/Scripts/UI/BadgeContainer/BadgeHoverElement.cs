/*
 * Scales a badge up on hover and shows its details in the shared HoverUI, then reverses both when
 * the pointer leaves. Each pointer event cancels the running scale motion and starts a new one
 * from the current scale, so a quick enter and exit reverses smoothly instead of jumping.
 */
using LitMotion;
using LitMotion.Extensions;
using Scripts.UI;
using UnityEngine;
using UnityEngine.EventSystems;
using Utils;

namespace _02.Scripts.UI.BadgeContainer
{
    public class BadgeHoverElement : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler
    {
        [SerializeField] private BadgeUI badgeUI;
        [SerializeField] private bool scaleAnimation = true;
        private MotionHandle? _scaleMotionHandle;
        
        public void OnPointerEnter(PointerEventData eventData)
        {
            // The hover panel opens only when a badge is assigned, yet OnPointerExit hides it in
            // every case.
            if (badgeUI.Badge)
				MonoSingleton<HoverUI>.Instance.Show(badgeUI.Badge);
            if (!scaleAnimation) return;
            _scaleMotionHandle?.TryCancel();
            // The unscaled-time scheduler keeps the 0.2 s motion running even when the time scale
            // is zero.
            _scaleMotionHandle = LMotion
                .Create(transform.localScale, Vector3.one * 1.2f, 0.2f)
                .WithScheduler(MotionScheduler.UpdateIgnoreTimeScale)
                .WithEase(Ease.OutBack)
                .BindToLocalScale(transform);
        }

        public void OnPointerExit(PointerEventData eventData)
        {
            MonoSingleton<HoverUI>.Instance.Hide();
            if (!scaleAnimation) return;
            _scaleMotionHandle?.TryCancel();
            _scaleMotionHandle = LMotion
                .Create(transform.localScale, Vector3.one, 0.2f)
                .WithScheduler(MotionScheduler.UpdateIgnoreTimeScale)
                .WithEase(Ease.OutBack)
                .BindToLocalScale(transform);
        }
    }
}
