/*
 * Adds hover behavior to a tab trait slot. Entering shows the slot's trait in the shared HoverUI
 * and scales its icon to 1.2; leaving hides the panel and scales the icon back. Each event cancels
 * the running motion and starts from the current scale on unscaled time.
 */
using LitMotion;
using LitMotion.Extensions;
using UnityEngine;
using UnityEngine.EventSystems;
using Utils;

namespace _02.Scripts.UI.TabUI
{
    public class TabTraitElement : PermanentTraitContainerElement, IPointerEnterHandler, IPointerExitHandler
    {
        private MotionHandle? _scaleMotionHandle;
        [SerializeField] private bool scaleAnimation = true;
        
        protected override bool ShouldSubscribeShuffle => true;
        
        public void OnPointerEnter(PointerEventData eventData)
        {
            // Empty slots show no hover panel and do not animate.
            if (Trait.Value == null) return;
            MonoSingleton<HoverUI>.Instance.Show(Trait.Value);
            if (!scaleAnimation) return;
            // With no trait UI or icon there is nothing to scale, so only the panel changes.
            if (localTraitUI == null || localTraitUI.iconImage == null) return;
            _scaleMotionHandle?.TryCancel();
            _scaleMotionHandle = LMotion
                .Create(localTraitUI.iconImage.transform.localScale, Vector3.one * 1.2f, 0.2f)
                .WithEase(Ease.OutBack)
                .WithScheduler(MotionScheduler.UpdateIgnoreTimeScale)
                .BindToLocalScale(localTraitUI.iconImage.transform);
        }

        public void OnPointerExit(PointerEventData eventData)
        {
            // Hide runs even for an empty slot, where Show was never called.
            MonoSingleton<HoverUI>.Instance.Hide();
            if (!scaleAnimation) return;
            if (localTraitUI == null || localTraitUI.iconImage == null) return;
            _scaleMotionHandle?.TryCancel();
            _scaleMotionHandle = LMotion
                .Create(localTraitUI.iconImage.transform.localScale, Vector3.one, 0.2f)
                .WithScheduler(MotionScheduler.UpdateIgnoreTimeScale)
                .WithEase(Ease.OutBack)
                .BindToLocalScale(localTraitUI.iconImage.transform);
        }
    }
}
