/*
 * Simulates an arrow flying with a fake height. The root moves along transform.right each frame
 * while a vertical velocity, pulled down by _gravity, raises or drops it, and _currentHeight
 * tracks that offset above the shadow. Fire resets the sprites and shader, sets the starting
 * height and upward velocity, and starts a wait that ends the flight once the height reaches zero.
 * Ending sets _isEnd to freeze Update, drives the shader _Progress toward a value set by Speed,
 * fades the sprites and destroys the bullet. Hits found by MoveAndCheck deal damage scaled by
 * _damageCurve evaluated at Speed.
 */
using System;
using Cysharp.Threading.Tasks;
using DG.Tweening;
using UnityEngine;

public class ArrowBullet : Bullet
{
    [SerializeField] private float _gravity = -9.8f;
    [SerializeField] private SpriteRenderer _bulletSpriteRenderer;
    [SerializeField] private SpriteRenderer _shadowSpriteRenderer;
    [SerializeField] private SpriteRenderer _digSpriteRenderer;

    [SerializeField] private float _height;
    private float _currentHeight;

    private float _yVelocity;
    private Vector2 _originDir;
    private bool _isEnd = false;
    [SerializeField] private AnimationCurve _damageCurve;
    private float _originAlpha;

    [SerializeField] private float _hihi;

    private static readonly int Progress = Shader.PropertyToID("_Progress");
    private const float MaxProgress = 0.886f;
    private const float MinProgress = 0.93f;

    /// <summary>
    /// Hides all three sprites and gives the bullet and shadow their own material copies, so
    /// SetFloat on _Progress changes only this arrow and not every renderer sharing the material.
    /// </summary>
    private void Awake()
    {
        _shadowSpriteRenderer.DOFade(0, 0);
        _bulletSpriteRenderer.DOFade(0, 0);
        _digSpriteRenderer.DOFade(0, 0);
        _shadowSpriteRenderer.material = new Material(_shadowSpriteRenderer.material);
        _bulletSpriteRenderer.material = new Material(_bulletSpriteRenderer.material);
        _originAlpha = _shadowSpriteRenderer.color.a;
    }

    protected override void Update()
    {
        if (_isEnd)
        {
            return;
        }
        _yVelocity += _gravity * Time.deltaTime;
        MoveAndCheck();
        var dir = maxDistance * Speed * transform.right;
        // The shadow sits _currentHeight below the bullet sprite, using the height from before
        // this frame's step below.
        _shadowSpriteRenderer.transform.position = _bulletSpriteRenderer.transform.position + new Vector3(0, -_currentHeight);
        transform.position += new Vector3(0, _yVelocity * Time.deltaTime, 0);
        // The same vertical step is applied to the root and to _currentHeight, so the height stays
        // equal to the root's vertical offset since Fire.
        _currentHeight += _yVelocity * Time.deltaTime;
        // The sprite faces the sum of forward motion and _yVelocity; subtracting 90 degrees turns
        // the atan2 angle, measured from +x, into a rotation that points the sprite's up axis
        // along that direction.
        var rot = Quaternion.Euler(0, 0, Mathf.Atan2(_yVelocity + dir.y, dir.x) * Mathf.Rad2Deg - 90);
        _bulletSpriteRenderer.transform.rotation = rot;
        rot = Quaternion.Euler(0, 0, Mathf.Atan2(_originDir.y, _originDir.x) * Mathf.Rad2Deg - 90);
        _shadowSpriteRenderer.transform.rotation = rot;
        var normalize = dir.normalized;
        // Y scale stretches with vertical speed; a purely horizontal dir gives normalize.y = 0, so
        // the scale stays 1.
        var local = new Vector3(1, 1 + Mathf.Abs(normalize.y) * (_yVelocity / _hihi), 1);

        _bulletSpriteRenderer.transform.localScale = local;
        _shadowSpriteRenderer.transform.localScale = local;
    }

    protected override void MoveAndCheck()
    {
        var arrowTransform = transform;
        // With Speed 1, maxDistance 10 and deltaTime 0.02, the arrow moves 0.2 units below while
        // the linecast reaches 0.4 ahead.
        var moveTarget = arrowTransform.position + arrowTransform.right * (Speed * maxDistance * 2 * Time.deltaTime); // 원하는 시간임
        var hit = Physics2D.Linecast(arrowTransform.position, moveTarget, LayerMask);
        arrowTransform.position += arrowTransform.right * (Speed * maxDistance * Time.deltaTime);

        #region 디버그 선

        Debug.DrawLine(arrowTransform.position, moveTarget, Color.grey);

        #endregion


        if (hit)
        {
            var target = MonoSingleton<EntityManager>.Instance.GetEntityByCollider(hit.collider);

            if (target is IDamageTaker damageTakenEntity && target != null
                                                         && attackEvent.attacker != null
                                                         && attackEvent.attacker
                                                             .CanAttack(target))
            {
                // Dead living entities are skipped, so the arrow keeps flying through corpses.
                if (target is LivingEntity { IsDead: true })
                {
                    return;
                }

                attackEvent.position = hit.point;
                Debug.DrawLine(arrowTransform.position, hit.point, Color.red, 1f);
                OnCollision(damageTakenEntity);
            }
        }
    }

    public override void Fire(Vector2 target)
    {
        // Progress is reset to 1 because DisableWait leaves it at a lower value when the bullet is
        // reused.
        _bulletSpriteRenderer.material.SetFloat(Progress, 1);
        _shadowSpriteRenderer.material.SetFloat(Progress, 1);
        _isEnd = false;
        
        base.Fire(target);
        // Read after base.Fire so the shadow's fixed angle reflects the transform as base.Fire
        // leaves it.
        _originDir = maxDistance * Speed * transform.right;
        _bulletSpriteRenderer.DOFade(1, 0);
        _shadowSpriteRenderer.DOFade(_originAlpha, 0);
        _digSpriteRenderer.DOFade(0, 0);
        _yVelocity = 0.1f;
        _currentHeight = _height;
        Vector2 dir = target - (Vector2)transform.position;
        // Mirrors the arrow horizontally depending on which side of it the target lies.
        transform.localScale = new Vector3(dir.x > 0 ? 1 : -1, 1, 1);
        // Keeps the dig sprite's current scale magnitude but points it along (-x * 0.42, 0.75),
        // flipping it opposite the root's mirroring.
        _digSpriteRenderer.transform.localScale =
            new Vector3(-transform.localScale.x * 0.42f, transform.localScale.y * 0.75f, transform.localScale.z).normalized *
            _digSpriteRenderer.transform.localScale.magnitude;
        _digSpriteRenderer.transform.eulerAngles =
            new Vector3(0, 0, 40 * transform.right.x * (transform.right.y < 0 ? 1 : -1));
        // One immediate Update places the sprites and shadow before the first rendered frame.
        Update();

        EndWhenLandedAsync().Forget();
    }

    private async UniTask EndWhenLandedAsync()
    {
        // Polled every frame; once End sets _isEnd, Update stops, so the height no longer changes.
        await UniTask.WaitUntil(() => _currentHeight <= 0);
        End();
    }

    protected override void AttackThis(IDamageTaker target)
    {
        // Works on a copy so the shared attackEvent damage is not multiplied again on later hits.
        var arrowAtk = new AttackEvent(attackEvent);
        arrowAtk.damage = _damageCurve.Evaluate(Speed) *  arrowAtk.damage; 
        target.TakeDamage(arrowAtk);
    }

    private void End()
    {
        DisableWait().Forget();
    }

    private async UniTask DisableWait()
    {
        // Lerp clamps Speed to 0..1; Speed 0.5 gives 0.908, Speed 1 gives 0.886.
        float maxP = Mathf.Lerp(MinProgress, MaxProgress, Speed);
        float elapsedTime = 0;
        _isEnd = true;
        var delay = 0.03f;
        _digSpriteRenderer.DOFade(0.5f, 0.05f);
        while (elapsedTime < delay)
        {
            elapsedTime += Time.deltaTime;
            var progress = Mathf.Lerp(1, maxP, elapsedTime / delay);
            _bulletSpriteRenderer.material.SetFloat(Progress, progress);
            _shadowSpriteRenderer.material.SetFloat(Progress, progress);
            await UniTask.Yield();
        }
        // The loop's last step can pass the delay, so the final value is set exactly.
        _bulletSpriteRenderer.material.SetFloat(Progress, maxP);
        _shadowSpriteRenderer.material.SetFloat(Progress, maxP);
        
        await UniTask.WaitForSeconds(0.5f);
        _bulletSpriteRenderer.DOFade(0, 0.5f);
        _digSpriteRenderer.DOFade(0, 0.5f);
        // Only the shadow fade is awaited; all three fades share the 0.5 s duration before
        // DestroyBullet.
        await _shadowSpriteRenderer.DOFade(0, 0.5f);
        DestroyBullet();
    }
}
