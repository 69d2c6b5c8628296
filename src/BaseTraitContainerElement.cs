using Cysharp.Threading.Tasks;
using R3;
using System.Threading;
using Traits;
using UnityEngine;
using UnityEngine.Serialization;
using ZLinq;

/// <summary>
/// Card for one trait. It tracks the trait's activation, duplicate state and shuffle results, and
/// keeps one set of event subscriptions per shown trait.
/// </summary>
public abstract class BaseTraitContainerElement : MonoBehaviour
{
    public ReactiveProperty<Trait> Trait { get; } = new();

    [FormerlySerializedAs("LocalTraitUI")] [SerializeField]
    protected LocalTraitUI localTraitUI;
    [FormerlySerializedAs("DarkTraitPercentUI")] [SerializeField]
    protected DarkTraitPercentUI darkTraitPercentUI;
    [SerializeField]
    protected LocalTraitAnimator traitAnimator;

    protected Trait PreviousTrait;
    private TraitHolder _previousTraitHolder;

    // Shuffle 연출 관리
    private System.Func<Trait, Data.Traits.Trait[], Cysharp.Threading.Tasks.UniTask> _shuffleAction;
    private TraitHolder _shuffleHolder;
    private CancellationTokenSource _shuffleCts;
    private CancellationTokenSource _postShuffleCts;
    private Trait _pendingReplaceTrait;

    protected virtual void Awake()
    {
        // Fires once right away with the current value, so a new card starts in the empty state.
        Trait.Subscribe(OnTraitChanged).AddTo(this);
    }

    // 개인 카드(PermanentTraitContainerElement)는 기본 true
    protected virtual bool ShouldSubscribeShuffle => true;

    /// <summary>
    /// Pooled cards are re-enabled often, so animator state is rebuilt from the current trait each
    /// time.
    /// </summary>
    protected virtual void OnEnable()
    {
        // Animator OnEnable replay 방지: 캐시된 playbackTime 초기화
        if (traitAnimator)
            traitAnimator.Rebind();

        // 오브젝트가 활성화될 때 현재 트레이트 상태로 복원
        // 단, Shuffle 중단 후 상태 리셋 문제를 방지하기 위해 null 체크
        if (Trait.Value != null)
        {
            OnTraitChanged(Trait.Value);
        }

        // Rebind 이후 Animator에 현재 상태 즉시 반영
        if (traitAnimator)
            traitAnimator.ForceUpdate();
    }

    protected virtual void OnDestroy()
    {
        // Cancelling both tokens stops shuffle and post-shuffle work that would touch the
        // destroyed card.
        _shuffleCts?.Cancel();
        _shuffleCts?.Dispose();
        _shuffleCts = null;

        _postShuffleCts?.Cancel();
        _postShuffleCts?.Dispose();
        _postShuffleCts = null;

        if (PreviousTrait)
        {
            PreviousTrait.OnTraitActivated -= OnTraitActivated;
            PreviousTrait.OnTraitDeactivated -= OnTraitDeactivated;
        }

        if (_previousTraitHolder)
        {
            _previousTraitHolder.OnTraitAddedEvent -= OnTraitAdded;
            _previousTraitHolder.OnTraitRemovedEvent -= OnTraitRemoved;
        }

        // Removes this card's callback from the holder's shuffle list so the holder no longer
        // calls it.
        UnsubscribeShuffle();
    }

    protected virtual void OnTraitChanged(Trait trait)
    {
        // Unity's destroyed-object check: a value change arriving after destruction does nothing.
        if (!this) return;

        // A trait change cancels a running shuffle animation for the previous trait.
        _shuffleCts?.Cancel();
        _shuffleCts?.Dispose();
        _shuffleCts = null;

        localTraitUI.Data.Value = trait;
        darkTraitPercentUI.Data.Value = trait;

        // 이전 구독 해제
        if (PreviousTrait && _previousTraitHolder)
        {
            PreviousTrait.OnTraitActivated -= OnTraitActivated;
            PreviousTrait.OnTraitDeactivated -= OnTraitDeactivated;
            _previousTraitHolder.OnTraitAddedEvent -= OnTraitAdded;
            _previousTraitHolder.OnTraitRemovedEvent -= OnTraitRemoved;
            _previousTraitHolder.OnTraitReplacedEvent -= OnTraitReplaced;
        }

        UnsubscribeShuffle();

        // null trait일 때 Empty 상태 설정 (trait 제거)
        if (!trait)
        {
            if (traitAnimator) traitAnimator.IsEmpty = true;
            if (traitAnimator) traitAnimator.IsDuplicate = false;
            return;
        }

        // trait이 있을 때 Empty 상태 해제
        if (traitAnimator) traitAnimator.IsEmpty = false;

        // 새 구독 등록
        trait.OnTraitActivated += OnTraitActivated;
        trait.OnTraitDeactivated += OnTraitDeactivated;
        if (trait.Owner)
        {
            trait.Owner.OnTraitAddedEvent += OnTraitAdded;
            trait.Owner.OnTraitRemovedEvent += OnTraitRemoved;
            trait.Owner.OnTraitReplacedEvent += OnTraitReplaced;
        }

        // Stored so the next change, or OnDestroy, can unsubscribe from exactly these objects.
        _previousTraitHolder = trait.Owner;
        PreviousTrait = trait;

        // 개인 카드만 Shuffle 구독
        if (ShouldSubscribeShuffle)
        {
            SubscribeShuffle(trait);
        }

        CheckDuplicateState();
    }

    private void OnTraitActivated(bool isLasting)
    {
        if (traitAnimator)
        {
            traitAnimator.PlayActivatedAsync(destroyCancellationToken).Forget();
        }
    }

    private void OnTraitDeactivated()
    {
    }

    private void OnTraitAdded(Trait obj)
    {
        CheckDuplicateState();
    }

    private void OnTraitRemoved(Trait obj)
    {
        CheckDuplicateState();
    }

    /// <summary>
    /// 미감정 Trait가 감정된 Trait로 교체될 때 호출.
    /// Shuffle 연출이 비동기로 진행 중일 수 있으므로,
    /// Shuffle 완료 후에 교체를 적용하기 위해 대기 중인 Trait를 저장.
    /// </summary>
    private void OnTraitReplaced(Trait oldTrait, Trait newTrait)
    {
        // 현재 표시 중인 Trait가 교체 대상인 경우에만 처리
        if (Trait.Value != oldTrait) return;

        // A live _shuffleCts marks a running shuffle. Swapping mid-animation would cancel it
        // through OnTraitChanged, so the swap waits.
        if (_shuffleCts != null)
        {
            // Shuffle 연출 중 → 대기 중인 Trait를 저장하고 Shuffle 완료 후 교체
            _pendingReplaceTrait = newTrait;
        }
        else
        {
            // Shuffle 없이 진행 (감정 등) → 즉시 교체
            Trait.Value = newTrait;
        }
    }

    private void CheckDuplicateState()
    {
        if (traitAnimator)
            traitAnimator.IsDuplicate = CheckIfDuplicate();
    }

    /// <summary>
    /// Decides whether the duplicate marker shows. Dark traits never count as duplicates.
    /// </summary>
    private bool CheckIfDuplicate()
    {
        var myTrait = Trait.Value;
        if (!myTrait || !myTrait.Owner) return false;

        // Dark Trait는 사신 보유 시에만 등장하므로 항상 저주 색상 표시
        if (myTrait is DarkTrait) return false;

        var currentTraitId = myTrait.Data.Id;

        // 동일한 Id의 Trait 목록
        var sameTraits = myTrait.Owner.Traits
            .Where(trait => trait.Data.Id == currentTraitId);

        // 조건 1: 미감정 Trait가 1개 이상 있는 경우
        if (sameTraits.Any(x => x.IsCanRoll.CurrentValue))
        {
            return true;
        }

        // 조건 2: 감정 가능 상태인 경우
        if (sameTraits.Any(x => x.IsCanEvolve.CurrentValue))
        {
            // 레벨이 있는 Trait가 없으면 중복 아님
            if (!sameTraits.Any(x => x.Level.CurrentValue > 0))
            {
                return false;
            }
        }

        // 동일한 Trait가 2개인 경우만 true 반환
        return sameTraits.Count() == 2;
    }

    private void SubscribeShuffle(Trait trait)
    {
        UnsubscribeShuffle();

        var holder = trait.Owner;
        if (holder == null) return;

        // The lambda is kept in a field so the same delegate instance can later be removed from
        // the list.
        _shuffleAction = async (targetTrait, traits) =>
        {
            await PlayShuffleSequenceAsync(targetTrait, traits);
        };
        _shuffleHolder = holder;
        _shuffleHolder.OnShuffleAnimation.Add(_shuffleAction);
    }

    /// <summary>
    /// Shuffle 애니메이션 처리: 후보 목록이 있으면 Shuffle 연출, 없으면 Evolution 연출.
    /// 완료 후 대기 중인 Trait 교체를 적용하고, 후보가 있었으면 결과 상세를 표시.
    /// </summary>
    private async UniTask PlayShuffleSequenceAsync(Trait targetTrait, Data.Traits.Trait[] traits)
    {
        // 동일한 Trait가 표시된 상태일 때만 연출 진행.
        if (Trait.Value == null || Trait.Value != targetTrait) return;

        // 이전 Shuffle의 PostShuffle 프로세스가 이전 Trait를 차단하므로 최우선 취소
        _postShuffleCts?.Cancel();
        _postShuffleCts?.Dispose();
        _postShuffleCts = null;

        // Linked to destroy, so destroying the card also stops the animation.
        _shuffleCts = CancellationTokenSource.CreateLinkedTokenSource(destroyCancellationToken);
        var token = _shuffleCts.Token;

        try
        {
            if (!traitAnimator) return;

            if (traits.Length > 0)
            {
                // Shuffle state 지속 → 후보 목록 표시 (카드 장착 후 도착한 경우도 대응)
                await traitAnimator.PlayShuffleAsync(traits, token);
            }
            else
            {
                // 후보 없음 (최대 Lv 등) → 기존 Evolution 연출
                await traitAnimator.PlayEvolutionAsync(token);
            }
        }
        finally
        {
            // Clearing the source marks the shuffle over, so later replacements apply at once.
            _shuffleCts?.Dispose();
            _shuffleCts = null;
        }

        // Shuffle 완료 후 대기 중인 Trait 교체 적용
        if (_pendingReplaceTrait != null)
        {
            // This triggers OnTraitChanged, which resubscribes everything for the new trait.
            Trait.Value = _pendingReplaceTrait;
            _pendingReplaceTrait = null;
        }

        // Unity's null check, in case the card was destroyed during the await.
        if (this == null || Trait.Value == null) return;

        if (traits.Length > 0)
        {
            ShowPostShuffleDetailAsync().Forget();
        }
    }

    private void UnsubscribeShuffle()
    {
        if (_shuffleAction != null && _shuffleHolder != null)
        {
            _shuffleHolder.OnShuffleAnimation.Remove(_shuffleAction);
        }
        _shuffleAction = null;
        _shuffleHolder = null;
    }

    /// <summary>
    /// Shuffle 완료 후: 3초간 결과 표시 후 원복
    /// </summary>
    private async UniTaskVoid ShowPostShuffleDetailAsync()
    {
        // A newer detail display cancels the older one, so only the latest 3s timer hides the
        // detail.
        _postShuffleCts?.Cancel();
        _postShuffleCts?.Dispose();
        _postShuffleCts = CancellationTokenSource.CreateLinkedTokenSource(destroyCancellationToken);
        
        localTraitUI.IsPostShuffleDetailVisible.Value = true;

        try
        {
            await UniTask.WaitForSeconds(3.0f, cancellationToken: _postShuffleCts.Token);
        }
        catch (System.OperationCanceledException)
        {
            // 무시 - 연출 중 변경
        }
        finally
        {
            // On a destroyed card the UI is not touched; the token source is still disposed.
            if (this != null)
            {
                localTraitUI.IsPostShuffleDetailVisible.Value = false;
            }
            _postShuffleCts?.Dispose();
            _postShuffleCts = null;
        }
    }
}
