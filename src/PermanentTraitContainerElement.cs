/*
 * Extends the trait card for permanent slots with an empty-slot image and an evolution-ready look.
 * After the base handling runs on each trait change, it toggles the empty image and the click
 * target, then follows the new trait's IsCanEvolve flag through a DisposableBag that is replaced
 * on every change and disposed on destroy. While the flag is true, the animator drives outline and
 * background colours through three callbacks. When the flag drops or the slot empties, the
 * callbacks are cleared and the base colours return.
 */
using R3;
using Traits;
using UnityEngine;
using UnityEngine.UI;

public class PermanentTraitContainerElement : TraitContainerElement
{
    [SerializeField]
    private Image _emptySlotImage;

    private DisposableBag _disposableBag;

    protected override void OnDestroy()
    {
        base.OnDestroy();
        
        if (traitAnimator)
        {
            // The colour callbacks reference localTraitUI, so they are cleared on destroy as well
            // as when the flag drops.
            traitAnimator.ClearEvolutionReadyColorCallbacks();
        }
        
        _disposableBag.Dispose();
    }

    protected override void OnTraitChanged(Traits.Trait trait)
    {
        base.OnTraitChanged(trait);

        _emptySlotImage.gameObject.SetActive(trait == null);
        localTraitUI.backgroundImage.raycastTarget = trait != null;

        // The base call has already set PreviousTrait to the new trait when it is non-null, and
        // leaves the last shown one otherwise. So this runs whenever any trait has been shown, and
        // it drops the subscription to the earlier trait's IsCanEvolve.
        if (PreviousTrait != null)
        {
            _disposableBag.Dispose();
        }

        if (trait == null)
        {
            // 트레이트가 없을 때, 색상을 명시적으로 설정
            if (traitAnimator)
            {
                traitAnimator.IsEvolutionReady = false;
                if (localTraitUI.RotatingOutlineObject)
                {
                    localTraitUI.RotatingOutlineObject.SetActive(false);
                }
                traitAnimator.ClearEvolutionReadyColorCallbacks();
            }
            return;
        }

        // A fresh bag is needed because the old one was disposed above.
        _disposableBag = new DisposableBag();
        trait.IsCanEvolve.Subscribe(OnIsCanEvolveChanged).AddTo(ref _disposableBag);
    }

    private void OnIsCanEvolveChanged(bool isCanEvolve)
    {
        if (!traitAnimator)
        {
            return;
        }

        traitAnimator.IsEvolutionReady = isCanEvolve;
        
        if (localTraitUI.RotatingOutlineObject)
        {
            localTraitUI.RotatingOutlineObject.SetActive(isCanEvolve);
        }

        // The three callbacks map the animator's highlight level to colours: the peak gives white,
        // the middle gives the Next colours, and the low end returns the base colours.
        if (isCanEvolve)
        {
            // 색상 콜백 등록 (Trail 노이즈 기반)
            traitAnimator.SetEvolutionReadyColorCallbacks(
                toWhite: () => 
                {
                    // 하이라이트 시: 둘 다 하얀색 (상한)
                    if (localTraitUI.outlineImage) localTraitUI.outlineImage.color = Color.white;
                    if (localTraitUI.backgroundImage) localTraitUI.backgroundImage.color = Color.white;
                },
                toNextColor: () => 
                {
                    // 혼합/중간: 둘 다 Next 색상
                    if (localTraitUI.outlineImage) localTraitUI.outlineImage.color = localTraitUI.OutlineColorNext;
                    if (localTraitUI.backgroundImage) localTraitUI.backgroundImage.color = localTraitUI.BackgroundColorNext;
                },
                toBaseColor: () => 
                {
                    // 어두울 때: 둘 다 원래 색상 (하한)
                    if (localTraitUI.outlineImage) localTraitUI.outlineImage.color = localTraitUI.OutlineColor;
                    if (localTraitUI.backgroundImage) localTraitUI.backgroundImage.color = localTraitUI.BackgroundColor;
                }
            );
        }
        else
        {
            // 이벤트 제거 및 원래 색상으로 복원
            traitAnimator.ClearEvolutionReadyColorCallbacks();
            
            // 원래 색상 복원
            if (localTraitUI.outlineImage)
            {
                localTraitUI.outlineImage.color = localTraitUI.OutlineColor;
            }
            if (localTraitUI.backgroundImage)
            {
                localTraitUI.backgroundImage.color = localTraitUI.BackgroundColor;
            }
        }
    }
}
