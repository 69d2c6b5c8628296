/*
 * Flies a boss bullet along a lobbed arc. The ground position moves straight from StartPosition to
 * TargetPosition, while the sprite child is raised, enlarged and tilted by _heightCurve to show
 * height. Fire stores the target, resets the timer and starts Execute, which waits for the flight
 * to finish and then calls End. End raises BulletExplosionEvent through OnCollision and destroys
 * the bullet. Update does nothing until Fire has found the attacker's BossBase.
 */
using System;
using Cysharp.Threading.Tasks;
using Mirror;
using UnityEngine;

public class OresterBullet : Bullet
{
    [SerializeField] private SpriteRenderer _bulletSpriteRenderer;

    [SerializeField] private AnimationCurve _heightCurve = new AnimationCurve(
        new Keyframe(0, 0),
        new Keyframe(1, 1)
    );

    [SerializeField] private float _maxHeight = 4f;

    [SerializeField] private float _bulletSizeMultiplier = 1f;

    public Action<Vector2, float> BulletExplosionEvent;

    /// <summary>
    /// The blast radius passed to BulletExplosionEvent; the firing skill sets it.
    /// </summary>
    public float AttackRange { get; set; } = 1f;

    private float _timer;

    private BossBase _bossBase;

    private float _rotateDir = 1f;
    
    private void Awake()
    {
    }

    protected override void Update()
    {
        // base.Update is not called, so all motion comes from this method.
        if (_bossBase == null)
        {
            return;
        }

        // Dividing by Speed makes Speed the flight time in seconds: with Speed 2 the timer gains
        // 0.5 per second and reaches 1 after two seconds.
        _timer += Time.deltaTime / Speed;

        const float delta = 0.05f;
        float currentY = _heightCurve.Evaluate(_timer);
        float nextY = _heightCurve.Evaluate(_timer + delta);

        float slope = nextY - currentY;
        // The curve's slope is estimated over a 0.05 step, and Atan2 turns it into the sprite's
        // tilt.
        float angle = Mathf.Atan2(slope, delta) * Mathf.Rad2Deg;

        transform.position = Vector2.Lerp(StartPosition, TargetPosition, _timer);

        Transform bulletRenderTransform = _bulletSpriteRenderer.transform;
        // Scale grows by up to 30% as the curve rises: a curve value of 1 gives 1.3 times
        // _bulletSizeMultiplier.
        bulletRenderTransform.localScale = Vector3.one * (1f + _heightCurve.Evaluate(_timer) * 0.3f) *
                                           _bulletSizeMultiplier;
        bulletRenderTransform.SetLocalPositionAndRotation(
            _heightCurve.Evaluate(_timer) * _maxHeight * Vector3.up,
            Quaternion.Euler(0f, 0f, (angle - 90) * _rotateDir)
        );
    }

    private async UniTask Execute()
    {
        await UniTask.WaitUntil(() => _timer >= 1, PlayerLoopTiming.Update);

        End();
    }

    private void End()
    {
        OnCollision(null);
        DestroyBullet();
        _bossBase = null;
        transform.localRotation = Quaternion.identity;
    }

    protected override void OnCollision(IDamageTaker other)
    {
        if (!IsCreatedBullet)
        {
            return;
        }

        BulletExplosionEvent?.Invoke(transform.position, AttackRange);
        // Clearing the event means listeners run at most once, so the firing code must subscribe
        // again before the next flight.
        BulletExplosionEvent = null;
    }

    public override void SetSprite(Sprite sprite)
    {
        base.SetSprite(sprite);

        _bulletSpriteRenderer.sprite = sprite;
    }

    public override void Fire(Vector2 target)
    {
        TargetPosition = target;
        _timer = 0;
        // Fire expects the attacker to carry a BossBase. The tilt is mirrored depending on whether
        // the target lies right or left of the boss.
        _bossBase = attackEvent.attacker.GetComponent<BossBase>();

        Vector2 dir = TargetPosition - (Vector2)_bossBase.transform.position;

        _rotateDir = dir.x > 0 ? 1f : -1f;

        Execute().Forget();
    }


    public override void OnSpawned()
    {
        base.OnSpawned();
        _bulletSpriteRenderer.transform.localPosition = _heightCurve.Evaluate(_timer) * _maxHeight * Vector3.up;
    }
}
