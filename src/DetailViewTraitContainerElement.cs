/*
 * Drives a trait slot's detail animation from three sources: the shared detail view's open state,
 * a flag set on this element through SetDetailView, and the local trait UI's post-shuffle detail
 * flag. The combined value is true when any of the three is true, and only actual changes reach
 * OnIsDetailViewChanged.
 */
using _02.Scripts.UI;
using R3;
using UnityEngine;

public class DetailViewTraitContainerElement : PermanentTraitContainerElement
{
    private readonly ReactiveProperty<bool> _isLocalDetailView = new ReactiveProperty<bool>(false);
    /// <summary>
    /// Returns true so the base class takes its shuffle-subscription path.
    /// </summary>
    protected override bool ShouldSubscribeShuffle => true;

    public void SetDetailView(bool isDetailView)
    {
        _isLocalDetailView.Value = isDetailView;
    }

    protected override void Awake()
    {
        base.Awake();
        
        // DetailViewUI의 IsOpen Observable과 로컬 상태를 결합
        DetailViewUI.Instance.IsOpen
            .CombineLatest(_isLocalDetailView, localTraitUI.IsPostShuffleDetailVisible, (isOpen, isLocalOpen, isPostShuffle) => isOpen || isLocalOpen || isPostShuffle)
            .DistinctUntilChanged()
            .Subscribe(OnIsDetailViewChanged)
            .AddTo(this);
    }

    protected virtual void OnIsDetailViewChanged(bool isDetailView)
    {
        // An empty slot is never animated open, but a close request still passes through so the
        // animator can fold back.
        if (Trait.Value == null && isDetailView)
        {
            return;
        }
        
        if (traitAnimator)
        {
            traitAnimator.IsDetailOpen = isDetailView;
        }
    }
}
