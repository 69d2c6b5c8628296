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
    /// The first frame after enabling animates from the origin, since this starts at zero.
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

    private void Update()
    {
        // This object's own position is the goal; the target lags behind it by a tween each time
        // it moves.
        var position = transform.position;
        if (position == _previousPosition)
        {
            return;
        }

        if (_motionHandle.IsActive())
        {
            // Cancelling first keeps two motions from writing the target's position at once.
            _motionHandle.Cancel();
        }

        _motionHandle = LMotion
            .Create(_previousPosition, position, duration)
            .WithEase(ease)
            .WithScheduler(MotionScheduler.UpdateIgnoreTimeScale)
            .BindToPosition(target);

        _previousPosition = position;
    }
}
