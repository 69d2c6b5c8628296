/*
 * Modal room popup that slides its content down from local Y 1000 and fades the background to half
 * opacity, joining UIStackManager on Show and leaving it on Hide or destroy. Focus changes from
 * the stack toggle the SelectableGroup, and OnCloseRequested refuses while either animation runs.
 */
using DG.Tweening;
using R3;
using Cysharp.Threading.Tasks;
using UnityEngine;
using UnityEngine.UI;

namespace TitleMenu.MainMenu
{
    [RequireComponent(typeof(SelectableGroup))]
    public class RoomPopup : MonoBehaviour, IManagedUI
    {
        [SerializeField] private Image background;

        [SerializeField] private RectTransform content;

        private SelectableGroup _selectableGroup;
        private bool _isAnimating;

        private void Awake()
        {
            _selectableGroup = GetComponent<SelectableGroup>();
        }

        /// <summary>
        /// Returns without waiting for the animation; ShowAsync clears _isAnimating when the
        /// slide-in completes.
        /// </summary>
        public virtual void Show()
        {
            gameObject.SetActive(true);
            UIStackManager.PushUI(this);
            _selectableGroup.IsEnabled.Value = true;
            ShowAsync().Forget();
        }

        private async UniTask ShowAsync()
        {
            _isAnimating = true;

            background.DOFade(0.5f, 0.3f).From(0f);
            await content.DOLocalMoveY(0f, 0.3f).SetEase(Ease.OutBack).From(1000f).AsyncWaitForCompletion();

            _isAnimating = false;
        }

        public Transform Transform => transform;

        public async UniTask Hide()
        {
            _isAnimating = true;

            // Unregistering and disabling input before the slide-out keeps the popup from taking
            // input while it leaves.
            UIStackManager.UnregisterUI(this);
            _selectableGroup.IsEnabled.Value = false;

            background.DOFade(0f, 0.3f);
            await content.DOLocalMoveY(1000f, 0.3f).SetEase(Ease.OutBack).AsyncWaitForCompletion();

            gameObject.SetActive(false);

            _isAnimating = false;
        }

        public bool OnCloseRequested()
        {
            return !_isAnimating;
        }

        public void MoveToFront()
        {
            _selectableGroup.IsEnabled.Value = true;
        }

        public void OutOfFocus()
        {
            _selectableGroup.IsEnabled.Value = false;
        }

        private void OnDestroy()
        {
            // Covers a popup destroyed while still on the stack.
            UIStackManager.UnregisterUI(this);
        }
    }
}
