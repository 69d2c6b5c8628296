/*
 * Widens a wing to a fixed width while the pointer is over the badge or the detail view is open,
 * and shrinks it back otherwise. Pointer events and the detail view's IsOpen stream all lead to
 * UpdateUI, which works out the target width from both flags.
 */
using LitMotion;
using LitMotion.Extensions;
using R3;
using UnityEngine;
using UnityEngine.EventSystems;
using Utils;

namespace _02.Scripts.UI.BadgeContainer
{
    public class UniqueBadgeUI : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler
    {
        [SerializeField] private RectTransform wing;
        /// <summary>
        /// The width used while expanded; the collapsed width is whatever the wing had in Awake.
        /// </summary>
        private const float WingHoverWidth = 610f;
        private float _originalWingWidth;
        
        private static bool IsDetailViewOpen => MonoSingleton<DetailViewUI>.Instance.IsOpen.Value;

        private bool IsMouseHovering { get; set; }

        private MotionHandle? _wingMotionHandle;

        private void Awake()
        {
            // The original width is read first, as this subscription calls UpdateUI at once. Any
            // motion started there begins from the current width.
            _originalWingWidth = wing.sizeDelta.x;
            MonoSingleton<DetailViewUI>.Instance.IsOpen.Subscribe(_ => UpdateUI()).AddTo(this);
        }

        public void OnPointerEnter(PointerEventData eventData)
        {
            IsMouseHovering = true;
            UpdateUI();
        }

        public void OnPointerExit(PointerEventData eventData)
        {
            IsMouseHovering = false;
            UpdateUI();
        }
        
        private void UpdateUI()
        {
            _wingMotionHandle?.TryCancel();
            _wingMotionHandle = null;

            // Both conditions are checked together, so leaving the badge while the detail view is
            // open keeps the wing wide. Each call cancels the old motion and tweens from the
            // current width over 0.2 s.
            if (IsDetailViewOpen || IsMouseHovering)
                _wingMotionHandle = LMotion
                    .Create(wing.sizeDelta.x, WingHoverWidth, 0.2f)
                    .WithEase(Ease.OutBack)
                    .BindToSizeDeltaX(wing);
            else
                _wingMotionHandle = LMotion
                    .Create(wing.sizeDelta.x, _originalWingWidth, 0.2f)
                    .WithEase(Ease.OutQuad)
                    .BindToSizeDeltaX(wing);
        }
    }
}
