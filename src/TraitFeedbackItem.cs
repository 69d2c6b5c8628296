/*
 * Animates one pooled trait icon and then returns itself to the pool. SetTrait resets the item to
 * invisible, and Animate plays the pop-up only for the Activated type before a release delayed by
 * one second.
 */
using System.Threading;
using Cysharp.Threading.Tasks;
using DG.Tweening;
using Traits;
using UnityEngine;

public class TraitFeedbackItem : MonoBehaviour
{
    private SpriteRenderer _spriteRenderer;
    private TraitFeedbackType _type;
    private Trait _trait;

    private void Awake()
    {
        _spriteRenderer = GetComponentInChildren<SpriteRenderer>();
    }

    public void SetTrait(Trait trait, TraitFeedbackType type)
    {
        if (trait == null) throw new System.ArgumentNullException(nameof(trait));
        // Without a child SpriteRenderer, the call returns before the type and trait are stored.
        if (_spriteRenderer == null) return;

        if (trait.Data == null) throw new System.ArgumentNullException(nameof(trait.Data));
        if (trait.Icon == null) Debug.LogError("trait.Data.GetIcon() == null");

        _spriteRenderer.sprite = trait.Icon;
        _type = type;
        _trait = trait;

        transform.localRotation = Quaternion.identity;
        // Zero scale and zero alpha keep the item hidden until Animate runs.
        transform.localScale = Vector3.zero;
        _spriteRenderer.color = new Color(1, 1, 1, 0);
    }

    public async UniTask Animate()
    {
        var cancellationToken = this.GetCancellationTokenOnDestroy();

        if (_type == TraitFeedbackType.Activated)
        {
            _spriteRenderer.color = new Color(1, 1, 1, 1);
            transform.localScale = Vector3.zero;
            // The tweens are not awaited. The grow and the 2-unit rise take 0.3 s inside the 1 s
            // delay. A 1080° spin (three turns) over 1 s then runs alongside a 0.5 s shrink, and
            // the release comes 1 s later.
            transform.DOScale(Vector3.one, 0.3f).WithCancellation(cancellationToken);
            transform.DOLocalMoveY(2, 0.3f).SetRelative(true).WithCancellation(cancellationToken);
            await UniTask.Delay(System.TimeSpan.FromSeconds(1), cancellationToken: cancellationToken);
            transform.DORotate(new Vector3(0, 0, 1080), 1f, RotateMode.FastBeyond360).WithCancellation(cancellationToken);
            transform.DOScale(Vector3.zero, 0.5f).WithCancellation(cancellationToken);
        }

        ReleaseAsync(cancellationToken).Forget();
    }

    private async UniTask ReleaseAsync(CancellationToken cancellationToken = default)
    {
        // Cancellation on destroy ends the delay early, and the release is skipped.
        await UniTask.Delay(System.TimeSpan.FromSeconds(1), cancellationToken: cancellationToken);
        PoolManager.Release(this);
    }
}
