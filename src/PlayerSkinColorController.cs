/*
 * Layers color requests on a set of skin sprite renderers by order number, using DOTween. Each
 * request, either a solid color or a two-color loop, becomes a TweenReference stored per renderer
 * under its order, and only the highest order plays. The playing tween and loop sequence are
 * tracked per renderer so they can be killed before another starts. Killing a reference removes
 * its entry; if it was playing, the renderer blends over 0.5 s to the next-highest request's first
 * color and then starts it, or returns to the color captured in Awake when none remain. Immediate
 * sets and resets drop all layers.
 */
using System.Collections.Generic;
using System.Linq;
using DG.Tweening;
using UnityEngine;

public class PlayerSkinColorController : MonoBehaviour {
    [SerializeField] private SpriteRenderer[] _skinColorSpriteRenderers;

    /// <summary>
    /// Highest order seen so far; automatic orders take the next value, and a higher explicit order
    /// raises it so later automatic ones still land on top.
    /// </summary>
    private int _currentMaxOrder;
    private const float _defaultTransitionDuration = 0.5f;

    // 存储和管理当前激活的 Tween
    private Dictionary<SpriteRenderer, Dictionary<int, TweenReference>> _activeTweens = new();
    /// <summary>
    /// The single tween playing per renderer: a one-shot color change, the first leg of a loop, or
    /// a blend between requests.
    /// </summary>
    private Dictionary<SpriteRenderer, Tweener> _currentTransitions = new();
    /// <summary>
    /// Endless loop sequences, added once the first leg of a looping request completes.
    /// </summary>
    private Dictionary<SpriteRenderer, Sequence> _currentSequences = new();
    // 记录原始颜色（用于复位）
    private Dictionary<SpriteRenderer, Color> _originalColors = new();

    /// <summary>
    /// Handle returned to callers; the same instance is registered on every renderer, so one Kill
    /// removes the request from all of them.
    /// </summary>
    public class TweenReference {
        internal int Order { get; set; }
        internal SpriteRenderer[] TargetRenderers { get; set; }
        internal PlayerSkinColorController Controller { get; set; }
        internal Color TargetColor1 { get; set; }
        internal Color TargetColor2 { get; set; }
        internal float Duration { get; set; }
        internal Ease Ease { get; set; }
        internal bool IsLooping { get; set; }

        public void Kill() {
            if (TargetRenderers == null || TargetRenderers.Length == 0) return;
            if (Controller != null) {
                Controller.KillTweenByReference(this);
            }
        }
    }

    private void Awake() {
        // 初始化原始颜色
        foreach (var spriteRenderer in _skinColorSpriteRenderers) {
            _originalColors[spriteRenderer] = spriteRenderer.color;
            // Every renderer needs its inner map before RegisterTween and ClearAllTweens index
            // _activeTweens directly.
            _activeTweens[spriteRenderer] = new Dictionary<int, TweenReference>();
        }
    }

    private void OnDestroy() {
        // 清理所有 Tween
        foreach (var spriteRenderer in _skinColorSpriteRenderers) {
            ClearAllTweens(spriteRenderer);
        }
    }

    /// <summary>
    /// Drops every layered request, then paints the color; _currentMaxOrder is kept, so later
    /// automatic orders keep counting up.
    /// </summary>
    public void SetSkinColorImmediate(Color color) {
        foreach (var spriteRenderer in _skinColorSpriteRenderers) {
            ClearAllTweens(spriteRenderer);
            spriteRenderer.color = color;
        }
    }

    /// <summary>
    /// A duration of zero or below is applied instantly by StartTween.
    /// </summary>
    public TweenReference SetSkinColor(Color color, float duration = 0f,
        Ease ease = Ease.Linear, int order = -1) {

        // 如果没有指定顺序，使用递增的顺序
        if (order == -1) {
            // Example: after automatic orders 1 and 2, an explicit order 10 raises the maximum to
            // 10, and the next automatic request gets 11.
            order = ++_currentMaxOrder;
        }
        else if (order > _currentMaxOrder) {
            _currentMaxOrder = order;
        }

        var tweenRef = new TweenReference {
            Order = order,
            TargetRenderers = _skinColorSpriteRenderers,
            Controller = this,
            TargetColor1 = color,
            TargetColor2 = color,
            Duration = duration,
            Ease = ease,
            IsLooping = duration < 0f
        };

        foreach (var spriteRenderer in _skinColorSpriteRenderers) {
            RegisterTween(spriteRenderer, tweenRef);
        }

        return tweenRef;
    }

    /// <summary>
    /// Drops all requests; a positive duration fades back and is stored as the current transition,
    /// so the next StopCurrentAnimation kills it.
    /// </summary>
    public void ResetSkinColor(float duration = 0f,
        Ease ease = Ease.Linear) {
        foreach (var spriteRenderer in _skinColorSpriteRenderers) {
            ClearAllTweens(spriteRenderer);
            var originalColor = _originalColors.ContainsKey(spriteRenderer)
                ? _originalColors[spriteRenderer]
                : Color.white;

            if (duration <= 0f) {
                spriteRenderer.color = originalColor;
            }
            else {
                _currentTransitions[spriteRenderer] = spriteRenderer.DOColor(originalColor, duration).SetEase(ease);
            }
        }
    }

    public void EditorTweenPreview(Color color1, Color color2, float duration, Ease ease = Ease.Linear) {
        if (_skinColorSpriteRenderers.Length == 0) return;
        ClearAllTweens(_skinColorSpriteRenderers[0]);
        _skinColorSpriteRenderers[0].color = color1;
    }

    /// <summary>
    /// Tweens to color1, then loops color2 → color1 forever, each leg taking duration; a duration
    /// of zero or below just sets color1.
    /// </summary>
    public TweenReference CreateSkinColorTween(Color color1, Color color2,
        float duration = 0.6f, Ease ease = Ease.Linear, int order = -1) {

        // 如果没有指定顺序，使用递增的顺序
        if (order == -1) {
            order = ++_currentMaxOrder;
        }
        else if (order > _currentMaxOrder) {
            _currentMaxOrder = order;
        }

        var tweenRef = new TweenReference {
            Order = order,
            TargetRenderers = _skinColorSpriteRenderers,
            Controller = this,
            TargetColor1 = color1,
            TargetColor2 = color2,
            Duration = duration,
            Ease = ease,
            IsLooping = true
        };

        foreach (var spriteRenderer in _skinColorSpriteRenderers) {
            RegisterTween(spriteRenderer, tweenRef);
        }

        return tweenRef;
    }

    // ========== 私有辅助方法 ==========

    private void RegisterTween(SpriteRenderer spriteRenderer, TweenReference tweenRef) {
        // A request already at this order is removed without a blend first; if it was playing, the
        // next-highest starts or the color resets, and the new request may replace that right
        // after.
        if (_activeTweens[spriteRenderer].ContainsKey(tweenRef.Order)) {
            RemoveTween(spriteRenderer, tweenRef.Order, false);
        }

        _activeTweens[spriteRenderer][tweenRef.Order] = tweenRef;
        // 如果新的顺序是最高顺序，立即开始新的Tween
        var maxOrder = _activeTweens[spriteRenderer].Keys.Count > 0
            ? _activeTweens[spriteRenderer].Keys.Max()
            : -1;

        // A lower order only waits in the map and starts later, when the requests above it are
        // removed.
        if (maxOrder == tweenRef.Order) {
            StopCurrentAnimation(spriteRenderer);
            StartTween(spriteRenderer, tweenRef);
        }
    }

    /// <summary>
    /// Kills both kinds of running animation so two tweens never drive the same color.
    /// </summary>
    private void StopCurrentAnimation(SpriteRenderer spriteRenderer) {
        if (_currentTransitions.TryGetValue(spriteRenderer, out var transition)) {
            transition.Kill();
            _currentTransitions.Remove(spriteRenderer);
        }

        if (_currentSequences.TryGetValue(spriteRenderer, out var sequence)) {
            sequence.Kill();
            _currentSequences.Remove(spriteRenderer);
        }
    }

    private void StartTween(SpriteRenderer spriteRenderer, TweenReference tweenRef) {
        // 立即完成当前过渡
        if (tweenRef.Duration <= 0) {
            spriteRenderer.color = tweenRef.TargetColor1;
        }
        else {
            if (tweenRef.IsLooping) {
                StartLoopingAnimation(spriteRenderer, tweenRef);
            }
            else {
                StartSingleAnimation(spriteRenderer, tweenRef);
            }
        }
    }

    private void StartSingleAnimation(SpriteRenderer spriteRenderer, TweenReference tweenRef) {
        var tween = spriteRenderer
            .DOColor(tweenRef.TargetColor1, tweenRef.Duration)
            .SetEase(tweenRef.Ease);

        _currentTransitions[spriteRenderer] = tween;
    }

    /// <summary>
    /// The loop is built in OnComplete, and DOTween's Kill does not run OnComplete by default, so
    /// killing the first leg early means the loop never starts.
    /// </summary>
    private void StartLoopingAnimation(SpriteRenderer spriteRenderer, TweenReference tweenRef) {
        // 第一个过渡到 Color1
        Tweener firstTween = spriteRenderer
            .DOColor(tweenRef.TargetColor1, tweenRef.Duration)
            .SetEase(tweenRef.Ease);

        // 第一个完成后开始循环
        firstTween.OnComplete(() => {
            var loopSequence = DOTween.Sequence();

            loopSequence.Append(
                spriteRenderer.DOColor(tweenRef.TargetColor2, tweenRef.Duration).SetEase(tweenRef.Ease)
            );

            loopSequence.Append(
                spriteRenderer.DOColor(tweenRef.TargetColor1, tweenRef.Duration).SetEase(tweenRef.Ease)
            );

            // -1 loops means endless in DOTween; it is stored so StopCurrentAnimation can kill it.
            loopSequence.SetLoops(-1); // 无限循环

            _currentSequences[spriteRenderer] = loopSequence;
        });

        _currentTransitions[spriteRenderer] = firstTween;
    }

    /// <summary>
    /// 通过 TweenReference 终止特定的 Tween
    /// </summary>
    /// <param name="tweenRef">要终止的 Tween 引用</param>
    public void KillTweenByReference(TweenReference tweenRef) {
        if (tweenRef == null || tweenRef.TargetRenderers == null) return;

        foreach (var spriteRenderer in tweenRef.TargetRenderers) {
            RemoveTween(spriteRenderer, tweenRef.Order, true);
        }
    }

    /// <summary>
    /// withTransition picks a 0.5 s blend (from Kill) or an immediate switch (from re-registering
    /// the same order).
    /// </summary>
    private void RemoveTween(SpriteRenderer spriteRenderer, int order, bool withTransition) {

        if (!_activeTweens.ContainsKey(spriteRenderer)) return;
        if (!_activeTweens[spriteRenderer].ContainsKey(order)) return;

        // Taken before removal to tell whether the removed request was playing; removing a lower
        // order leaves the current animation running.
        var maxOrder = _activeTweens[spriteRenderer].Keys.Max();
        var isCurrentOrder = order == maxOrder;

        // 移除指定顺序的 Tween
        _activeTweens[spriteRenderer].Remove(order);
        // 如果移除的是当前顺序的 Tween，需要处理过渡
        if (isCurrentOrder) {
            if (withTransition) {
                TransitionToNextTween(spriteRenderer);
            }
            else {
                ActivateNextTween(spriteRenderer);
            }
        }
    }
    /// <summary>
    /// 过渡到下一个 Tween（带过渡动画）
    /// </summary>
    private void TransitionToNextTween(SpriteRenderer spriteRenderer) {
        StopCurrentAnimation(spriteRenderer);

        TweenReference nextTween = null;
        Color targetColor;

        // 如果还有 Tween，过渡到下一个最高优先级的 Tween
        if (_activeTweens[spriteRenderer].Count > 0) {
            var maxOrder = _activeTweens[spriteRenderer].Keys.Max();
            nextTween = _activeTweens[spriteRenderer][maxOrder];

            // Blends to the next request's first color, after which StartTween runs that request
            // from there.
            targetColor = nextTween.TargetColor1;
        }
        else {
            // 没有更多 Tween，过渡到原始颜色
            targetColor = _originalColors.ContainsKey(spriteRenderer)
                ? _originalColors[spriteRenderer]
                : Color.white;
        }

        // 创建过渡动画
        Tweener tween = spriteRenderer.DOColor(targetColor, _defaultTransitionDuration)
            .SetEase(Ease.OutQuad)
            .OnComplete(() => {
                // 过渡完成后启动目标的动画
                if (nextTween != null) {
                    StartTween(spriteRenderer, nextTween);
                }
            });

        // Stored as the current transition, so a new registration kills it; its OnComplete then
        // does not run, and nextTween is not started.
        _currentTransitions[spriteRenderer] = tween;
    }

    /// <summary>
    /// 直接激活下一个 Tween（无过渡动画）
    /// </summary>
    private void ActivateNextTween(SpriteRenderer spriteRenderer) {
        // 检查是否还有其他 Tween
        if (_activeTweens[spriteRenderer].Count > 0) {
            // 找到最高优先级的 Tween
            var maxOrder = _activeTweens[spriteRenderer].Keys.Max();

            // 直接开始该 Tween
            StartTween(spriteRenderer, _activeTweens[spriteRenderer][maxOrder]);
        }
        else {
            // 没有更多 Tween，直接复位
            ResetSpriteColor(spriteRenderer);
        }
    }

    /// <summary>
    /// Clears the requests but not _currentMaxOrder.
    /// </summary>
    private void ClearAllTweens(SpriteRenderer spriteRenderer) {
        StopCurrentAnimation(spriteRenderer);
        _activeTweens[spriteRenderer].Clear();
    }

    /// <summary>
    /// ActivateNextTween calls this with the default duration, so the color is set directly.
    /// </summary>
    private void ResetSpriteColor(SpriteRenderer spriteRenderer, float duration = 0f) {
        var originalColor = _originalColors.ContainsKey(spriteRenderer)
            ? _originalColors[spriteRenderer]
            : Color.white;

        if (duration <= 0f) {
            spriteRenderer.color = originalColor;
        }
        else {
            spriteRenderer.DOColor(originalColor, duration)
                .SetEase(Ease.OutQuad);
        }
    }
}
