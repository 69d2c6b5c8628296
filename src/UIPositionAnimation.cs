/*
 * Each frame that this object's world position changes, tweens target from where it was to the new
 * position with the set duration and ease in unscaled time; ExecuteAlways makes this run in edit
 * mode too.
 */
using LitMotion;
using LitMotion.Extensions;
using UnityEngine;

/// <summary>
/// 位置アニメーションを補完する
/// </summary>
[ExecuteAlways]
public class UIPositionAnimation : MonoBehaviour
{
    public float duration = 0.1f;
    public Ease ease = Ease.OutQuad;

    public RectTransform target;

    /// <summary>
    /// Set to the current position on enable, so the first frame does not animate from the origin.
    /// </summary>
    private Vector3 _previousPosition;
    private MotionHandle _motionHandle;

    private void Awake()
    {
        if (target.TryGetComponent<IHandleUIPositionAnimation>(out var handle))
        {
            handle.Initialize(this);
        }
    }

    private void OnEnable()
    {
        _previousPosition = transform.position;
    }

    private void Update()
    {
        var position = transform.position;
        // Vector3 == in Unity is approximate, so moves shorter than about 1e-5 start no tween.
        if (position == _previousPosition)
        {
            return;
        }

        var from = _previousPosition;
        if (_motionHandle.IsActive())
        {
            // A tween still running is replaced from target's current position, so target does not
            // jump back.
            from = target.position;
            _motionHandle.Cancel();
        }

        _motionHandle = LMotion
            .Create(from, position, duration)
            .WithEase(ease)
            .WithScheduler(MotionScheduler.UpdateIgnoreTimeScale)
            .BindToPosition(target);

        _previousPosition = position;
    }
}
