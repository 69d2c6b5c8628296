/*
 * A lobbed attack flies on a height curve from its start to a chosen point and deals area damage
 * where it lands. Fire stores the target, takes the blast size from the attacker's Enemy or
 * BossBase data, shows a circular warning there and starts an async wait. Update advances the
 * shared _timer from 0 to 1 over Speed seconds. When the timer reaches 1, End gathers everything
 * in the circle, sends each through OnCollision and spawns the landing effect.
 */
using System.Collections.Generic;
using Cysharp.Threading.Tasks;
using Data.Weapons;
using Mirror;
using UnityEngine;

public class CircleAttackBullet : Bullet
{
    [SerializeField] private AnimationCurve _heightCurve = new(new Keyframe(0, 0), new Keyframe(1, 1));
    [SerializeField] private float _maxHeight = 4;
    private float _timer = 0f;
    private float _rotateDir = 1;

    [SerializeField] private SpriteRenderer _bulletSpriteRenderer;

    private Enemy _enemy;
    [SerializeField] private Effect _effect;

    private BossBase _boss;

    private void Awake()
    {
    }


    protected override void Update()
    {
        // Speed is the flight time in seconds: with Speed 2 the timer grows by half of each
        // frame's deltaTime, so the bullet lands after 2 seconds.
        _timer += Time.deltaTime / Speed;

        // This is the slope of the height curve over a 0.05 step, in degrees. Subtracting 90 turns
        // the sprite sideways where the curve is flat, and _rotateDir mirrors the tilt for shots
        // toward the left.
        float angle = Mathf.Atan2(
            _heightCurve.Evaluate(_timer + 0.05f) - _heightCurve.Evaluate(_timer), 0.05f) * Mathf.Rad2Deg;

        transform.position = Vector2.Lerp(StartPosition, TargetPosition, _timer);
        Transform currentTrans = _bulletSpriteRenderer.transform;
        // The sprite rises up to _maxHeight and grows by up to 30% at the top of the arc, while
        // the root moves along the ground line.
        currentTrans.localScale = Vector3.one * (1 + _heightCurve.Evaluate(_timer) * 0.3f);
        currentTrans.SetLocalPositionAndRotation(_heightCurve.Evaluate(_timer) * _maxHeight * Vector3.up,
            Quaternion.Euler(0, 0, (angle - 90) * _rotateDir));
    }

    private void End()
    {
        if (attackEvent.attacker == null)
        {
            DestroyBullet();
            return;
        }
        Enemy enemy = attackEvent.attacker.GetComponent<Enemy>();
        // enemy is taken with GetComponent and may be missing, in which case only the attacker's
        // own targets are used.
        List<Entity> entities =
            EntityManager.GetAttackTargetsInRange(enemy != null
                    ? attackEvent.attacker.AttackTargets | enemy.Data.FirstTargetType
                    : attackEvent.attacker.AttackTargets, 
                AttackScale / 2, transform.position, 0.64f, true, false, false);
        // Each target within half of AttackScale of the landing point goes through OnCollision, so
        // the same attack checks apply to every one.
        entities.ForEach(value =>
        {
            if (value is IDamageTaker damageTaker)
            {
                OnCollision(damageTaker);
            }
        });
        if (_effect != null)
        {
            GameObject effect = NetworkSingleton<EffectManager>.Instance.CreateEffect(_effect.gameObject,
                transform.position, Vector2.zero).gameObject;
            effect.transform.localScale = Vector3.one * AttackScale;
        }

        DestroyBullet();
        transform.localRotation = Quaternion.identity;
    }

    protected override void OnCollision(IDamageTaker other)
    {
        if (!IsCreatedBullet)
        {
            return;
        }

        Entity target = other as Entity;
        if (attackEvent.attacker == target)
        {
            return;
        }

        if (target == null)
        {
            return;
        }

        if (!attackEvent.attacker.CanAttack(target))
        {
            return;
        }

        // Damage is applied in one place on the network: by the owning client when a player fired,
        // and by the server otherwise.
        if (attackEvent.attacker is Player && attackEvent.attacker.isOwned
            || !(attackEvent.attacker is Player) && NetworkServer.active)
        {
            if (other != null)
            {
                other.TakeDamage(attackEvent);
            }
        }
    }

    public override void SetSprite(Sprite sprite)
    {
        base.SetSprite(sprite);
        _bulletSpriteRenderer.sprite = sprite;
    }

    protected float AttackScale
    {
        // This is the blast diameter. Fire sets _enemy and _boss, so before Fire, or for an
        // attacker with neither component, it is 0.
        get
        {
            if (_enemy)
            {
                return _enemy.Data.AttackScale;
            }

            if (_boss)
            {
                return _boss.UsingSkill.Data.AttackScale;
            }

            return 0;
        }
    }

    public override void Fire(Vector2 target)
    {
        TargetPosition = target;
        _timer = 0;
        _rotateDir = (TargetPosition - (Vector2)attackEvent.attacker.transform.position).x > 0 ? 1 : -1;
        _enemy = attackEvent.attacker.GetComponent<Enemy>();
        _boss = attackEvent.attacker.GetComponent<BossBase>();
        NetworkSingleton<WarningRangeManager>.Instance.GetWarningRange(WarningType.Circle, TargetPosition,
            TargetPosition, Speed, AttackScale / 2);

        WaitAndEnd().Forget();
    }

    private async UniTask WaitAndEnd()
    {
        await UniTask.WaitUntil(() => _timer >= 1f);
        End();
    }
}
