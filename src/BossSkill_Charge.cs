/*
 * Networked boss skill in which the boss dashes in a straight line and pushes aside whatever it
 * meets. Skill disables normal movement, adds 40 armor, shows a warning and records the start
 * point. OnAttack then launches Charge, which moves the boss every frame, throws grounded items,
 * damages entities and checks for crashes into structures, nexuses or ores. The dash ends in three
 * ways: a stun, the end of the slow-down past SkillScale, or an outside stop. Each one reaches
 * StopSkill, and OnAttackEnd there restores movement, animation, armor and sound. The ClientRpc
 * methods mirror the effects and sounds on every client.
 */
using System.Collections.Generic;
using Cysharp.Threading.Tasks;
using DG.Tweening;
using LostAndFound;
using Mirror;
using R3;
using UnityEngine;

public class BossSkill_Charge : BossSkillHolder
{
    [SerializeField] private float _chargeAttackRange;
    [SerializeField] private LayerMask _collisionLayer;

    private RigidBodyMove _rigidBodyMove;
    private bool _isArmored = false;

    private StatModifierAdditive _statModifier;

    [SerializeField] private ParticleSystem _chargeEffect;
    private SoundObject _soundObject;

    private Vector3 _attackStartedPos;
    
    private static readonly int AttackHash = Animator.StringToHash("Attack");
    private static readonly int AttackEndHash = Animator.StringToHash("AttackEnd");
    private static readonly int AttackAniSpeedHash = Animator.StringToHash("AttackAniSpeed");
    private List<Item> _attackedItem = new();
    [SerializeField] private float _crashedForce = 4.5f;
    [SerializeField] private GameObject _attackPrefab;
    private SpriteRenderer _spriteRenderer;

    private void Awake()
    {
        _rigidBodyMove = GetComponentInParent<RigidBodyMove>();
        _spriteRenderer = BossBase.GetComponentInChildren<SpriteRenderer>();
    }

    public override bool Weaved()
    {
        return true;
    }

    public override void StopSkill()
    {
        // Every stop path goes through here, so the range attack is turned off and OnAttackEnd's
        // cleanup always runs before the base stop.
        RpcAttackInRangeUpdate(_chargeAttackRange, false, 0.766f);
        OnAttackEnd();
        RpcStopChargeEffect();
        base.StopSkill();
    }

    public override void OnAttackEnd()
    {
        BossAnimator.SetTrigger(AttackEndHash);
        _rigidBodyMove.enabled = true;
        BuffSelf(false);
        RpcStopChargeSound();
        _attackedItem.Clear();
        base.OnAttackEnd();
    }

    /// <summary>
    /// Starts the dash without awaiting it and uses the skill's own token, so stopping the skill
    /// also cancels the dash.
    /// </summary>
    public override void OnAttack()
    {
        Charge(SkillCancellationTokenSource.Token).Forget();
    }

    protected override UniTask Skill(System.Threading.CancellationToken cancellationToken)
    {
        BossAnimator.ResetTrigger(AttackEndHash);
        _attackedItem.Clear();

        // While this is off, only the Translate calls in Charge move the boss; OnAttackEnd turns
        // it back on.
        _rigidBodyMove.enabled = false;
        BossAnimator.SetFloat(AttackAniSpeedHash, 1f);
        RpcPlayChargeSound();
        BuffSelf(true);
        BossAnimator.SetTrigger(AttackHash);
        
        // The dash length is measured from this point, so it must be set before Charge starts.
        _attackStartedPos = transform.position;
        
        Vector3 warningTargetPos = transform.position + (Vector3)Direction * SkillScale * 0.1f;
        
        WarningRange warningRange = NetworkSingleton<WarningRangeManager>.Instance.GetWarningRange(
            WarningType.Square,
            _attackStartedPos,
            warningTargetPos,
            0.5f,
            _chargeAttackRange,
            false
        );
        
        NetworkSingleton<WarningRangeManager>.Instance.SpawnWarningRange(warningRange);
        
        BossBase.BossWatch.SetWatchDir(Direction, 0f);
        
        return UniTask.CompletedTask;
    }

    protected virtual async UniTask Charge(System.Threading.CancellationToken cancellationToken)
    {
        Vector2 targetVelocity = Direction * Data.AttackSpeed;
        RpcPlayChargeEffect(Direction);
        
        RpcAttackInRangeUpdate(_chargeAttackRange, true, 0.766f);
        
        while (true)
        {
            BossBase.transform.Translate(targetVelocity * Time.deltaTime);
            BossBase.BossWatch.SetWatchDir(targetVelocity, 0f);
            
            // Each grounded, pushable item in range is handled at most once per charge;
            // _attackedItem prevents repeats until it is cleared.
            IEnumerable<Item> items = ItemManager.GetItemsInRange(transform.position, _chargeAttackRange);

            foreach (Item item in items)
            {
                if (_attackedItem.Contains(item))
                    continue;
                
                if (item.IgnorePush)
                    continue;

                
                if (item.IsGrounded == false) 
                    continue;

                // Entities are damaged and recorded only if AttackTarget reports success. An
                // entity already recorded is skipped completely, including the throw below.
                Entity entity = item.GetComponent<Entity>();
                if (entity != null)
                {
                    if(AttackedEntity.Contains(entity))
                        continue;
                    
                    if (AttackTarget(entity, default))
                        AttackedEntity.Add(entity);
                }

                // The landing point is one second of dash travel ahead. With Direction (1, 0) and
                // AttackSpeed 6, an item at (2, 0) is thrown toward (8, 0).
                item.ThrowToPoint((Vector2)item.transform.position + targetVelocity, arcHeight: 0.35f, speed: 8f, damagable: true);
                _attackedItem.Add(item);
            }

            // A crash knocks the boss back against its Direction by _crashedForce, shakes the
            // camera and adds a 3-second stun.
            if (IsCrashed())
            {
                Vector2 force = -Direction * _crashedForce;
                CurrentEntity.ThrowToPoint((Vector2)CurrentEntity.transform.position + force, 0.1f, 5f);
                
                NetworkSingleton<EffectManager>.Instance.CreateEffect(_attackPrefab, transform.position + Vector3.up * 0.4f, Vector2.zero);
                MonoSingleton<ShakeCamera>.Instance.GoShake(2f, 0.5f);

                CurrentEntity.LastingEffectHolder.Add(new LastingEffects.StunEffect(CurrentEntity, 3f));
            }
            
            // Any effect with this stun id ends the dash at once and skips the slow-down below.
            if (CurrentEntity.LastingEffectHolder.ContainsEffectById("StatusEffect_Stun_00"))
            {
                StunWhileCharge();
                return;
            }

            // Past SkillScale from the start, or with no direction, the boss slows to a stop. The
            // speed factor eases from 0.7 to 0.2 over 0.6 s and scales both movement and animation
            // speed, and then the skill stops.
            if (Vector2.Distance(_attackStartedPos, transform.position) > SkillScale || Direction == Vector2.zero)
            {
                float speed = 0.7f;
                RpcStopChargeEffect();
                RpcAttackInRangeUpdate(_chargeAttackRange, false, 0.766f);

                await DOTween.To(() => speed,
                        x => speed = x,
                        0.2f, 0.6f)
                    .OnUpdate(() =>
                    {
                        BossBase.transform.Translate(speed * targetVelocity * Time.deltaTime);
                        BossAnimator.SetFloat(AttackAniSpeedHash, speed);
                    })
                    .WithCancellation(cancellationToken);

                StopSkill();

                return;
            }

            await UniTask.Yield(cancellationToken);
        }
    }

    private void StunWhileCharge()
    {
        RpcStopChargeEffect();
        StopSkill();
    }

    /// <summary>
    /// Pushes living, grounded entities away along the dash. Players holding an airborne item, and
    /// items that were already pushed or are marked IgnorePush, are left alone.
    /// </summary>
    protected override void OnEntityCollision(Entity target)
    {
        base.OnEntityCollision(target);

        if (target is LivingEntity entity)
        {
            if (entity.IsDead) return;
            if (entity.IsGroundedEntity == false) return;

            if (entity is Player player)
            {
                if (player.Item.IsGrounded == false)
                    return;
            }

            Item item = target.GetComponent<Item>();
            if (item != null)
            {
                if (_attackedItem.Contains(item))
                    return;
                
                if (item.IgnorePush)
                    return;
                
                if (item.IsGrounded == false)
                    return;
                
                _attackedItem.Add(item);
            }
            
            // The push shrinks as resistance grows. With resistance 0.25 and a unit Direction, the
            // force is 7.5, so the entity is thrown 7.5 units from the boss at 8 units/s.
            // WaitGrounded then waits 7.5 / 8 + 0.1 ≈ 1.04 s. Resistance of exactly 1 means no
            // push.
            if (entity.Stat.KnockBackResistance.Value != 1f)
            {
                const float speed = 8f;
                Vector2 force = Direction * 10f * (1f - entity.Stat.KnockBackResistance.Value);
                entity.ThrowToPoint(CurrentEntity.transform.position + (Vector3)force, jumpHeight: 0.35f, throwSpeed: speed);
                
                WaitGrounded(SkillCancellationTokenSource.Token, force.magnitude / speed, entity).Forget();
            }
        }
    }

    /// <summary>
    /// After the estimated flight time, removes the entity from AttackedEntity so the dash loop can
    /// hit it again.
    /// </summary>
    private async UniTask WaitGrounded(System.Threading.CancellationToken cancellationToken, float duration, Entity entity)
    {
        await UniTask.WaitForSeconds(duration + 0.1f, cancellationToken: cancellationToken);
        AttackedEntity.Remove(entity);
    }

    /// <summary>
    /// Only structures, nexuses and ores within the charge range count as a crash. The first one
    /// found is attacked unless it is already in AttackedEntity.
    /// </summary>
    private bool IsCrashed()
    {
        IEnumerable<Entity> entities = EntityManager.GetAttackTargetsInRange(Data.SkillAttackableType, _chargeAttackRange, CurrentEntity.transform.position);

        foreach (Entity targetEntity in entities)
        {
            if (targetEntity.EntityType.HasFlagNonAlloc(EntityType.Structure) ||
                targetEntity.EntityType.HasFlagNonAlloc(EntityType.Nexus) ||
                targetEntity.EntityType.HasFlagNonAlloc(EntityType.Ore))
            {
                if(AttackedEntity.Contains(targetEntity) == false)
                    AttackTarget(targetEntity, default);
                
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// The _isArmored guard means the modifier is added once per charge and removed once, even
    /// though StopSkill and OnAttackEnd can call this repeatedly. The same instance is kept so that
    /// it can be removed.
    /// </summary>
    private void BuffSelf(bool value)
    {
        if (_isArmored == value)
            return;

        _isArmored = value;

        if (value)
        {
            _statModifier = new(this, 40f, StatOrderType.Additive);
            CurrentEntity.Stat[StatType.Armor].AddStatModifier(_statModifier);
        }
        else
        {
            CurrentEntity.Stat[StatType.Armor].RemoveStatModifier(_statModifier);
        }
    }


    /// <summary>
    /// Any client can call this without authority; the server then has every client play the punch
    /// sound.
    /// </summary>
    [Command(requiresAuthority = false)]
    public void CmdPlayAttackSound()
    {
        RpcPlayAttackSound();
    }

    [ClientRpc]
    public void RpcPlayAttackSound()
    {
        _soundObject = MonoSingleton<SoundManager>.Instance.PlaySound(new SoundData()
        {
            SoundEnum = SoundEnum.Punch,
            Volume = 1f,
            MinDistance = 1f,
            Position = transform.position
        });
    }

    [ClientRpc]
    private void RpcPlayChargeEffect(Vector2 direction)
    {
        // Parents the effect to the sprite and rotates it so that its local left axis points along
        // the dash direction.
        _chargeEffect.transform.SetParent(_spriteRenderer.transform);
        _chargeEffect.transform.localPosition = Vector3.zero;
        _chargeEffect.transform.localScale = Vector3.one;
        Quaternion fromToRotation = Quaternion.FromToRotation(Vector2.left, direction);
        _chargeEffect.transform.rotation = fromToRotation;
        
        _chargeEffect.Play();
    }

    [ClientRpc]
    private void RpcStopChargeEffect()
    {
        _chargeEffect.Stop();
        _chargeEffect.transform.SetParent(null);
    }

    [ClientRpc]
    public void RpcPlayChargeSound()
    {
        _soundObject = MonoSingleton<SoundManager>.Instance.PlaySound(new SoundData()
        {
            SoundEnum = SoundEnum.ChargeReady,
            Volume = 1f,
            MinDistance = 1f,
            Position = transform.position
        });
    }

    [ClientRpc]
    private void RpcStopChargeSound()
    {
        // Stops whichever sound was stored last; the charge sound and the punch sound both
        // overwrite _soundObject.
        if(_soundObject != null)
            _soundObject.StopSound(true, 0.5f);
    }
}
