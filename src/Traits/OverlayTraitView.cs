/*
 * ShowTrait fills the icon and name, shows the overlay and starts a hide timer; a newer call
 * cancels the older timer, so only the latest duration decides when it hides.
 */
using System;
using System.Threading;
using Cysharp.Threading.Tasks;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Traits
{
    /// <summary>
    /// Overlay on the local screen that shows a trait's icon and name for a while, then hides.
    /// </summary>
    public class OverlayTraitView : MonoSingleton<OverlayTraitView>
    {
        /// <summary>
        /// Optional; when unset, this object itself is shown and hidden.
        /// </summary>
        [SerializeField] private GameObject root;
        [SerializeField] private Image iconImage;
        [SerializeField] private TMP_Text nameText;

        private CancellationTokenSource _hideCts;

        public void ShowTrait(Data.Traits.Trait trait, TimeSpan duration)
        {
            if (trait == null) return;
            if (iconImage) iconImage.sprite = trait.Icon;
            if (nameText) nameText.text = LanguageManager.Text(trait.NameId);
            (root ? root : gameObject).SetActive(true);

            _hideCts?.Cancel();
            // Linked to the destroy token so a pending hide also stops when the overlay is
            // destroyed.
            _hideCts = CancellationTokenSource.CreateLinkedTokenSource(destroyCancellationToken);
            HideAfter(duration, _hideCts.Token).Forget();
        }

        private async UniTaskVoid HideAfter(TimeSpan duration, CancellationToken token)
        {
            // A cancelled wait returns without hiding, leaving a newer trait visible.
            if (await UniTask.Delay(duration, cancellationToken: token).SuppressCancellationThrow()) return;
            (root ? root : gameObject).SetActive(false);
        }
    }
}
