/*
 * A snowball that grows as it rolls. Each frame UpdateGrowth raises scale, speed and damage along
 * _growthCurve, MoveAndCheck tests a circle sized to the current scale, and WallBound starts the
 * break sequence when that circle touches the world edge. Hits on players add a freezing stack and
 * deal knock-back damage. The break sequence spawns an effect and a sound, may drop a monster on
 * the server, then shrinks and destroys the bullet; _isDestroying halts growth and hits during it.
 * OnSpawned, Fire and OnDespawned reset the pooled state.
 */
using System;
using System.Threading;
using Cysharp.Threading.Tasks;
using CyvaVan.Util;
using LastingEffects;
using Mirror;
using UnityEngine;

public class RollingSnowBullet : Bullet
{
    [Header("Growth Settings")]
    [SerializeField]
    private float _startScale = 0.8f;

    [SerializeField]
    private float _maxScale = 2.5f;

    [SerializeField]
    private float _growthDuration = 2.5f;

    [SerializeField]
    private AnimationCurve _growthCurve = AnimationCurve.Linear(0, 0, 1, 1);

    [Header("Damage Settings (Multipliers)")]
    [SerializeField]
    private float _minDamage = 0.2f; // Multiplier

    [SerializeField]
    private float _maxDamage = 1.5f; // Multiplier

    [Header("Damage Settings (Multipliers)")]
    [SerializeField]
    private float _maxSpeedMultiplier = 2.5f;

    [Header("Destroy Settings")]
    [SerializeField]
    private float _destroyTime = 0.25f;

    [SerializeField]
    private float _destroyMinScale = 0.2f;

    [SerializeField]
    private float _knockBackStrength = 1.5f;

    [HideInInspector]
    public float monsterDropChance = 0.4f;

    [SerializeField]
    private LivingEntity _dropMonster;

    private readonly LazyAddressable<GameObject> _snowballBreakEffect = new("SnowballBreakEffect");

    /// <summary>
    /// Damage before growth scaling. Growth multiplies this stored value rather than the current
    /// damage, so the multiplier does not compound from frame to frame.
    /// </summary>
    private float _baseDamage;

    private bool _hasBaseDamage;

    private float _elapsed;

    private Vector3 _prefabScale;

    private bool _isDestroying;

    /// <summary>
    /// Owned by the running break sequence; Fire and OnDespawned cancel and dispose it.
    /// </summary>
    private CancellationTokenSource _destroyCts;

    /// <summary>
    /// Fraction of the x scale used as the hit and wall radius; for example, scale 2.5 gives 0.55
    /// units.
    /// </summary>
    private const float RealRadiusRatio = 0.22f;

    private static readonly int ProgressHash = Shader.PropertyToID("_Progress");

    [Header("Outline Settings")]
    [SerializeField]
    private SpriteRenderer _outlineSprite;

    private Material _materialCopy;

    private Material _originalMaterial;

    private void Awake()
    {
        // Kept so OnDespawned can restore the prefab scale before the object goes back to the
        // pool.
        _prefabScale = transform.localScale;

        if (_outlineSprite != null &&
            _outlineSprite.sharedMaterial != null)
        {
            _originalMaterial = _outlineSprite.sharedMaterial;
            // A per-instance copy lets _Progress differ between snowballs without touching the
            // shared material.
            _materialCopy = new Material(_originalMaterial);
            _outlineSprite.material = _materialCopy;
        }
    }

    protected void UpdateGrowth()
    {
        // prevent scale changes while destroying
        if (_isDestroying)
        {
            return;
        }

        // With a zero or negative duration, the ball keeps its spawn scale, speed and damage.
        if (_growthDuration <= 0)
        {
            return;
        }

        _elapsed += Time.deltaTime;
        // Example with the defaults (scale 0.8 to 2.5, 2.5 s, linear curve): at 1.25 s, t is 0.5,
        // so the scale is 1.65, speed is 1.75 times OriginalSpeed, and damage is 0.85 times the
        // base.
        float t = Mathf.Clamp01(_elapsed / _growthDuration);

        // The curve output is clamped as well, so a curve that leaves 0..1 cannot push scale,
        // speed or damage outside their ranges.
        float curveT = _growthCurve != null ? Mathf.Clamp01(_growthCurve.Evaluate(t)) : t;

        // scale grows along the curve up to _maxScale
        float scale = Mathf.Lerp(_startScale, _maxScale, curveT);
        transform.localScale = Vector3.one * scale;

        // movement speed ramps from Speed * 1.0 -> * _maxSpeedMultiplier during growth
        float speedMultiplier = Mathf.Lerp(1f, _maxSpeedMultiplier, curveT);
        this.Speed = OriginalSpeed * speedMultiplier;

        // scale damage upward as it grows
        if (attackEvent != null)
        {
            // If no base has been recorded yet, the current damage becomes the base the first time
            // an attack event is present.
            if (!_hasBaseDamage)
            {
                _baseDamage = attackEvent.damage;
                _hasBaseDamage = true;
            }

            float dmgMul = Mathf.Lerp(_minDamage, _maxDamage, curveT);
            attackEvent.damage = _baseDamage * dmgMul;

            // outline
            if (_outlineSprite == null ||
                _materialCopy == null) return;
            // The outline progress equals the growth fraction. This is the last step, so the early
            // return above skips nothing else.
            _materialCopy.SetFloat(ProgressHash, curveT);
        }
    }

    private void OnDestroy()
    {
        if (_materialCopy != null)
        {
            // Materials made with new Material are not freed along with the object, so the copy is
            // destroyed explicitly.
            DestroyImmediate(_materialCopy);
        }
    }

    protected override void Update()
    {
        // Order per frame: the base update, then growth, then the wall check using the new scale.
        base.Update();
        UpdateGrowth();
        WallBound();
    }

    protected override void MoveAndCheck()
    {
        Transform tr = transform;

        Vector2 size = transform.localScale.x * RealRadiusRatio * Vector2.one;

        // A cast of zero length tests only the circle at the position before this frame's move.
        RaycastHit2D raycastHit2D = Physics2D.CircleCast(tr.position, size.x, tr.right, 0f, LayerMask);

        tr.position += tr.right * (Speed * Time.deltaTime);

        if (raycastHit2D)
        {
            Entity other = EntityManager.Instance.GetEntityByCollider(raycastHit2D.collider);

            if (other is IDamageTaker damageTaker && other)
            {
                if (attackEvent.attacker == null)
                {
                    return;
                }

                if (other == null)
                {
                    return;
                }

                if (BulletHitCondition(attackEvent.attacker, other))
                {
                    if (other is LivingEntity livingEntity && livingEntity.IsDead)
                    {
                        return;
                    }

                    attackEvent.position = raycastHit2D.point;
                    OnCollision(damageTaker);
                }
            }
        }
    }

    private void WallBound()
    {
        Vector2 currentPosition = transform.position;

        var closestPointOnBorder = WorldBound.FindClosestEdgePoint(currentPosition);

        float distance = (closestPointOnBorder - currentPosition).magnitude;

        // Example: at scale 1 the ball breaks once it is within 0.22 units of the nearest world
        // edge.
        if (distance <= transform.localScale.x * RealRadiusRatio)
        {
            BeginDestroySequence();
        }
    }

    public override void OnSpawned()
    {
        base.OnSpawned();
        // reset runtime state when pulled from pool
        _elapsed = 0f;
        transform.localScale = Vector3.one * _startScale;

        // Clearing the flag lets the next attack event supply a fresh base damage.
        _hasBaseDamage = false;

        if (_outlineSprite != null &&
            _originalMaterial != null)
        {
            _outlineSprite.material = _originalMaterial;
            // A fresh copy is made on each spawn, because OnDespawned destroys the previous one.
            _materialCopy = new Material(_originalMaterial);
            _outlineSprite.material = _materialCopy;
        }
    }

    public override void OnDespawned()
    {
        base.OnDespawned();
        _elapsed = 0f;
        transform.localScale = _prefabScale;
        _isDestroying = false;
        _hasBaseDamage = false;
        _baseDamage = 0f;
        // Cancelling stops a running break sequence, so it cannot destroy the bullet after it is
        // back in the pool.
        _destroyCts?.Cancel();
        _destroyCts?.Dispose();
        _destroyCts = null;

        if (_outlineSprite != null)
        {
            _outlineSprite.material = _originalMaterial;

            if (_materialCopy != null)
            {
                DestroyImmediate(_materialCopy);
                _materialCopy = null;
            }
        }
    }

    public override void SetAttackEvent(AttackEvent attackEvent)
    {
        base.SetAttackEvent(attackEvent);

        // need a valid base damage ratio to scale the damage over time.
        _baseDamage = this.attackEvent.damage;
        // Setting the flag here keeps UpdateGrowth and Fire from later taking an already scaled
        // damage as the base.
        _hasBaseDamage = true;
    }

    public override void Fire(Vector2 target)
    {
        // Ensure growth timers and internal state are reset so prefab serialized scale
        // is not immediately reused when this bullet is instantiated/spawned.
        _elapsed = 0f;
        transform.localScale = Vector3.one * _startScale;

        base.Fire(target);

        // Records the base only when SetAttackEvent has not already done so.
        if (!_hasBaseDamage && attackEvent != null)
        {
            _baseDamage = attackEvent.damage;
            _hasBaseDamage = true;
        }

        // Fire clears the break state, so a ball fired again grows and takes hits normally.
        _isDestroying = false;
        _destroyCts?.Cancel();
        _destroyCts?.Dispose();
        _destroyCts = null;
    }

    protected override void OnCollision(IDamageTaker other)
    {
        // ignore collisions while destroying (e.g. exploding)
        if (_isDestroying)
        {
            return;
        }

        if (!IsCreatedBullet)
        {
            return;
        }

        Entity target = other as Entity;

        // The guards skip the attacker itself, a missing target or attacker, targets the attacker
        // may not hit, and non-living, dead or invincible targets.
        if (attackEvent.attacker == target)
        {
            return;
        }

        if (target == null)
        {
            return;
        }

        if (attackEvent.attacker == null)
        {
            return;
        }

        if (!attackEvent.attacker.CanAttack(target))
        {
            return;
        }

        if (target is not LivingEntity livingEntity)
        {
            return;
        }

        if (livingEntity.IsDead)
        {
            return;
        }

        if (livingEntity.IsInvincible)
        {
            return;
        }

        // BulletHitTrigger runs for every living target that passes the guards, but the freezing
        // stack and the damage below apply only to players.
        BulletHitTrigger();

        // Frozen effect
        if (livingEntity is Player player)
        {
            // A FreezingEffect is added only when neither freeze effect is present, so a player
            // under FreezeEffect alone gets no new FreezingEffect.
            if (!livingEntity.LastingEffectHolder.HasEffect<FreezeEffect>() &&
                !livingEntity.LastingEffectHolder.HasEffect<FreezingEffect>())
            {
                var effect = new FreezingEffect(attackEvent.attacker);
                livingEntity.LastingEffectHolder.Add(effect);
            }

            var freezingEffect = livingEntity.LastingEffectHolder.GetEffect<FreezingEffect>();

            if (freezingEffect != null)
            {
                // Each hit adds one stack, and the new value is sent out through the RPC.
                freezingEffect.CurrentStack.Value += 1;

                livingEntity.LastingEffectHolder.RpcSyncFreezingStack(freezingEffect.CurrentStack.Value);
            }


            // The knock-back points from the ball toward the player and lasts 0.1 s at
            // _knockBackStrength.
            other.TakeDamage(new AttackEventBuilder(livingEntity, attackEvent.damage)
                            .SetKnockBackTime(0.1f)
                            .SetDirection((player.transform.position - transform.position).normalized)
                            .SetStrength(_knockBackStrength)
                            .Build());
        }
    }

    // Begin the destroy sequence: spawn effect, possibly drop monster,
    // and scale down over _destroyTime before despawning the bullet.
    private void BeginDestroySequence()
    {
        // The flag lets the sequence start only once, and it halts growth and hit handling until
        // Fire or OnDespawned clears it.
        if (_isDestroying)
        {
            return;
        }

        _isDestroying = true;

        // cancel previous if any
        _destroyCts?.Cancel();
        _destroyCts?.Dispose();
        _destroyCts = new CancellationTokenSource();

        DestroySequenceAsync(_destroyCts.Token).Forget();
    }

    private async UniTask DestroySequenceAsync(CancellationToken token)
    {
        try
        {
            // spawn breaking effect at current position
            NetworkSingleton<EffectManager>.Instance.CreateEffect(_snowballBreakEffect, transform.position);

            MonoSingleton<SoundManager>.Instance.PlaySound(new SoundData
            {
                SoundEnum = SoundEnum.Snowman_SnowballBreak,
                Position = transform.position,
                Volume = 1.0f,
                MinDistance = 0.2f,
                MaxDistance = 30f,
            });

            // server-side monster drop
            if (NetworkServer.active && UnityEngine.Random.value < monsterDropChance && _dropMonster != null)
            {
                MonoSingleton<EntityManager>.Instance.DropEntity(
                    _dropMonster,
                    transform.position,
                    -transform.right * 2f,
                    0.8f,
                    0.3f,
                    ExplosionManager.YRatio,
                    SummonType.Monster
                );
            }

            // Scale down over time then despawn

            float duration = Mathf.Max(0f, _destroyTime);

            // A zero or negative _destroyTime destroys the bullet at once, with no shrink.
            if (duration <= 0f)
            {
                DestroyBullet();
                return;
            }

            float start = transform.localScale.x;
            // The target scale is at least 0.0001, so the ball never reaches zero scale.
            float target = Mathf.Max(0.0001f, _destroyMinScale);

            float t = 0f;
            while (t < duration)
            {
                token.ThrowIfCancellationRequested();

                t += Time.deltaTime;
                float progress = Mathf.Clamp01(t / duration);
                // Example with start 2.5, _destroyMinScale 0.2 and 0.25 s: after 0.125 s the scale
                // is 1.35. The last step clamps progress to 1 and ends exactly at 0.2.
                float scale = Mathf.Lerp(start, target, progress);
                transform.localScale = Vector3.one * scale;

                // The yield uses this object's destroy token while the loop check uses the break
                // token. Cancelling either one ends in the catch below.
                await UniTask.Yield(PlayerLoopTiming.Update, this.GetCancellationTokenOnDestroy());
            }

            DestroyBullet();
        }
        catch (OperationCanceledException)
        {
            // canceled - nothing to do
        }
    }

    private void OnDrawGizmos()
    {
        Transform tr = transform;
        Gizmos.color = Color.cyan;

        // Draws the same radius that MoveAndCheck and WallBound use.
        Gizmos.DrawWireSphere(transform.position, transform.localScale.x * RealRadiusRatio);
    }
}
