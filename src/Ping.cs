/*
 * Drives a pooled ping marker that points at either a fixed world position or a followed
 * Transform. Initialize sets colors, sprite and scale, and starts a timer that hands the object
 * back to PoolManager after the destroy time. Update calls LookTarget every frame, so the marker
 * follows its target, pulses in size, and sticks to the screen edge when the target is off screen.
 * A position set with SetTargetPosition takes precedence over the Transform. OnDespawned clears
 * that position and the initialized flag for reuse.
 */
using Cysharp.Threading.Tasks;
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.UI;

/// <summary>
/// 핑 오브젝트를 관리하는 클래스
/// </summary>
public class Ping : MonoBehaviour, IPoolable
{
    public float DestroyTime { get; private set; }
    public bool IsInitialized { get; private set; }

    [SerializeField] private Transform bubbleTransform;
    [SerializeField] private Image ping;
    [SerializeField] private Image outerBackground;
    [SerializeField] private Image innerBackground;
    [SerializeField] private SpriteRenderer pingEffect;
    [SerializeField] private List<Sprite> pingSprites;
    [SerializeField] private float pingScale = 1;
    public float PingScale { get; private set; }

    [SerializeField] private Transform target;
    private Vector3? _targetPosition;

    /// <summary>
    /// Picks the icon from pingSprites by the integer value of pingType, so the list order must
    /// match the enum. Tints both the icon and the outer background, and takes the scale from the
    /// serialized pingScale field.
    /// </summary>
    public void Initialize(Color color, int backgroundIndex = 0, float destroyTime = 3f, PingType pingType = PingType.Normal)
    {
        IsInitialized = true;
        ping.color = color;
        if (outerBackground != null)
        {
            outerBackground.color = color;
        }

        this.DestroyTime = destroyTime;
        this.PingScale = pingScale;
        DisappearAsync(destroyTime).Forget();
        ping.sprite = pingSprites[(int)pingType];
        LookTarget();
    }

    /// <summary>
    /// The caller-supplied sprite keeps its own colors because the icon is tinted white; only the
    /// outer background gets the color, and the scale comes from the parameter.
    /// </summary>
    public void Initialize(Color color, Sprite sprite, float destroyTime = 3f, float pingScale = 1)
    {
        IsInitialized = true;
        ping.color = Color.white;
        if (outerBackground != null)
        {
            outerBackground.color = color;
        }

        this.DestroyTime = destroyTime;
        this.PingScale = pingScale;
        DisappearAsync(destroyTime).Forget();
        ping.sprite = sprite;
        LookTarget();
    }

    public void SetTarget(Transform target)
    {
        this.target = target;
        LookTarget();
    }

    public void SetTargetPosition(Vector3 position)
    {
        _targetPosition = position;
        LookTarget();
    }

    private void LookTarget()
    {
        // With neither a position nor a Transform set, the marker aims at the world origin.
        var targetPosition = Vector2.zero;
        if (_targetPosition.HasValue)
            targetPosition = _targetPosition.Value;
        else if (target)
            targetPosition = target.position;

        // The vector from target to camera is normalized and later added to the position, so the
        // marker sits one unit from the target toward the camera.
        var dir = (Vector2)Define.MainCam.transform.position - targetPosition;
        var normalDir = dir.normalized;
        var pingPosition = targetPosition;

        // Within 2 units of the camera, the direction is forced to down, so the marker sits just
        // below the target instead of following an unsteady short vector.
        if (dir.magnitude < 2)
            normalDir = Vector2.down;

        if(IsOutOfScreen(targetPosition))
        {
            // Viewport coordinates are clamped to 0..1, for example (1.4, 0.5) becomes (1, 0.5),
            // and converted back to world space, which pins the marker to the screen edge.
            var screenPoint = ClampScreenPoint(Define.MainCam.WorldToViewportPoint(targetPosition));
            pingPosition =  Define.MainCam.ViewportToWorldPoint(screenPoint);
        }

        // PingPong(Time.time, 0.1) * 10 sweeps 0 to 1 and back every 0.2 s, so scale oscillates
        // between PingScale and 80% of it; at t = 0.05 it is 0.9 × PingScale.
        transform.localScale = Vector3.one * Mathf.Lerp(PingScale, PingScale * 0.8f, Mathf.PingPong(Time.time, 0.1f) * 10);
        pingPosition += normalDir;
        transform.position = pingPosition;
        bubbleTransform.LookAt2D(targetPosition);
        // After LookAt2D aims the bubble at the target, a further 90° turn about z is applied.
        bubbleTransform.Rotate(0, 0, 90);
    }

    private void Update()
    {
        LookTarget();
    }

    private static Vector3 ClampScreenPoint(Vector3 screenPoint)
    {
        screenPoint.x = Mathf.Clamp(screenPoint.x, 0f, 1f);
        screenPoint.y = Mathf.Clamp(screenPoint.y, 0f, 1f);
        return screenPoint;
    }

    private async UniTask DisappearAsync(float destroyTime)
    {
        // Tied to destroyCancellationToken, so destroying the object before the delay ends cancels
        // the release.
        await UniTask.Delay(TimeSpan.FromSeconds(destroyTime), cancellationToken: destroyCancellationToken);
        PoolManager.Release(this);
    }

    private static bool IsOutOfScreen(Vector3 targetPosition)
    {
        var screenPoint = Define.MainCam.WorldToViewportPoint(targetPosition);
        return screenPoint.x < 0f || screenPoint.x > 1f || screenPoint.y < 0f || screenPoint.y > 1f;
    }

    public void OnSpawned() { }
    
    public void OnDespawned()
    {
        IsInitialized = false;
        _targetPosition = null;
    }

    public void SetIcon(string iconPath)
    {
        // Loads the sprite synchronously, blocking until Addressables finishes, and whitens the
        // tint so the icon shows its own colors.
        ping.sprite = Addressables.LoadAssetAsync<Sprite>(iconPath).WaitForCompletion();
        ping.color = Color.white;
    }
}
