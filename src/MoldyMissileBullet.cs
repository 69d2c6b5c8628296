/*
 * A lobbed missile flies like an arc shot, but its ground path also bends along one move curve
 * picked at random at each launch. Update advances _timer over Speed seconds. When the timer
 * reaches 1, End stops the tail emission and flame, reports the target point through OnEnd and
 * hides the sprite. The bullet is destroyed once the remaining tail particles are gone.
 */
using System;
using Cysharp.Threading.Tasks;
using UnityEngine;

public class MoldyMissileBullet : Bullet
{
    [SerializeField] private AnimationCurve _heightCurve = new(new Keyframe(0, 0), new Keyframe(1, 1));
    [SerializeField] private AnimationCurve[] _moveCurve;
    [SerializeField] private float _maxHeight = 4;
    private float _timer = 0f;
    private float _rotateDir = 1;
    
    [SerializeField] private SpriteRenderer _bulletSpriteRenderer;
    [SerializeField] private ParticleSystem _tailParticle;
    [SerializeField] private ParticleSystem _flameParticle;
    
    private int _moveCurveIndex;
    
    public Action<Vector2> OnEnd;

    protected override void Update()
    {
        _timer += Time.deltaTime / Speed;
        float maxX = Mathf.Abs(StartPosition.x - TargetPosition.x) / 4;
        AnimationCurve animationCurve = _moveCurve[_moveCurveIndex];

        float difY = (_heightCurve.Evaluate(_timer + 0.05f) - _heightCurve.Evaluate(_timer));
        float difX = (animationCurve.Evaluate(_timer + 0.05f) - animationCurve.Evaluate(_timer));

        // The bend weight is (|dx|/4)/(0.3 * distance). A level shot from (0,0) to (8,0) gives
        // 2/2.4 ≈ 0.83, and a vertical one gives 0 and flies straight. Mathf.Lerp clamps it to
        // 0..1 as the blend from the plain timer to the curve.
        maxX /= Vector2.Distance(StartPosition, TargetPosition) * 0.3f;
        float angle = Mathf.Atan2(difY, difX * maxX) * Mathf.Rad2Deg;

        // LerpUnclamped lets a curve value outside 0..1 carry the missile past either end.
        transform.position = Vector2.LerpUnclamped(
            StartPosition, TargetPosition, Mathf.Lerp(_timer, animationCurve.Evaluate(_timer),maxX));
        Transform currentTrans = _bulletSpriteRenderer.transform;
        currentTrans.localScale = Vector3.one * (1 + _heightCurve.Evaluate(_timer) * 0.3f);
        currentTrans.SetLocalPositionAndRotation(_heightCurve.Evaluate(_timer) * _maxHeight * Vector3.up,
            Quaternion.Euler(0, 0, (angle - 90) * _rotateDir));
    }

    private void End()
    {
        ParticleSystem.EmissionModule tailParticleEmission = _tailParticle.emission;
        tailParticleEmission.enabled = false;
        _flameParticle.gameObject.SetActive(false);
        WaitForParticle().Forget();
        OnEnd?.Invoke(TargetPosition);
    }

    private async UniTask WaitForParticle()
    {
        _bulletSpriteRenderer.enabled = false;
        // The wait is cancelled if the object is destroyed first.
        await UniTask.WaitUntil(() => _tailParticle.particleCount == 0, cancellationToken: this.GetCancellationTokenOnDestroy());
        DestroyBullet();
        transform.localRotation = Quaternion.identity;
    }

    public override void SetSprite(Sprite sprite)
    {
        base.SetSprite(sprite);
        _bulletSpriteRenderer.sprite = sprite;
    }

    public override void Fire(Vector2 target)
    {
        // Fire turns the emission, sprite and flame back on because End leaves them off.
        ParticleSystem.EmissionModule tailParticleEmission = _tailParticle.emission;
        tailParticleEmission.enabled = true;
        _bulletSpriteRenderer.enabled = true;
        _flameParticle.gameObject.SetActive(true);
        TargetPosition = target;
        _timer = 0;
        _moveCurveIndex = _moveCurve.Length > 1 ? UnityEngine.Random.Range(0, _moveCurve.Length) : 0;
        _rotateDir = (TargetPosition - (Vector2)transform.position).x > 0 ? 1 : -1;
        WaitAndEnd().Forget();
    }

    private async UniTask WaitAndEnd()
    {
        await UniTask.WaitUntil(() => _timer >= 1f, cancellationToken: this.GetCancellationTokenOnDestroy());
        End();
    }
}
