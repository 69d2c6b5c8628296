/*
 * Adapts the arc attack to monsters. Range and arc angle come from the monster's database record,
 * hits are filtered by network ownership and targeting rules, and the swing is replayed on
 * clients. Execute turns the monster toward the attack direction, and OnAttack broadcasts the arc
 * with the server's range and angle. AttackTarget then decides for each target whether to apply
 * damage and knockback. ExecuteAttackAction adds the stop-move condition, and EndAttackAniAction
 * removes it and ends the attack.
 */
using Enemies;
using CyvaVan.Data;
using Mirror;
using Movements;
using UnityEngine;
using UnityEngine.Serialization;

namespace Attacks
{
    public class MonsterArcAttack : ArcAttack, IWithData<Data.MonsterEntity>, IMonsterAttack
    {
        [SerializeField] private bool _useKnockBack = true;

        [SerializeField]
        protected EntityType _targetType;
        Data.MonsterEntity _data;
        protected FlipByAgent FlipByAgent;
        protected Movement Movement;
        private MonsterStateController _monsterStateController;
        private EntityType _originalTargetType;
        public EntityType TargetType
        {
            get => _targetType;
            set => _targetType = value;
        }

        protected virtual void Start()
        {
            FlipByAgent = GetComponent<FlipByAgent>();
            Movement = GetComponent<Movement>();
            _monsterStateController = GetComponent<MonsterStateController>();
            GetMonsterAttackInfo();

            // Captured in Start so ResetTargetType can restore the inspector value after
            // TargetType is changed at runtime.
            _originalTargetType = _targetType;
        }

        public void ResetTargetType()
        {
            _targetType = _originalTargetType;
        }

        public Data.MonsterEntity Data
        {
            get => _data ??= Database.Search<Data.MonsterEntity>(CurrentEntity.Data.Id);
            set
            {
                _data = value;
                // Assigning a record refreshes range and arc angle straight away.
                GetMonsterAttackInfo();
            }
        }

        protected override bool AttackTarget(Entity target)
        {
            if(target is LivingEntity livingTarget)
            {
                // _targetType is a flag mask: a living target passes only if its type shares a
                // flag with it, and None turns the filter off.
                if (_targetType != EntityType.None && ((_targetType & livingTarget.EntityType) == 0)) return false;
            }
            // Players are hit only by the instance that owns them and other entities only on the
            // server, so each hit is applied on one machine.
            if (target is Player p)
            {
                if (!p.isOwned) return false;
            }
            else if (!NetworkServer.active) return false;
            // While the monster is going after a structure or nexus, players inside the arc are
            // left alone.
            if(SearchTarget.TargetEntity != null)
            {
                if((SearchTarget.TargetEntity.EntityType == EntityType.Structure || SearchTarget.TargetEntity.EntityType == EntityType.Nexus) &&
                target.EntityType == EntityType.Player)
                {
                    return false;
                }
            }
            // Targets that are not living entities take damage through an IDamageTaker found on
            // them or on a parent.
            var damageTaker = target is LivingEntity ? (IDamageTaker)target : target.GetComponentInParent<IDamageTaker>();

            if (damageTaker == null || !CurrentEntity.CanDamage(target)) return false;

            Vector2 direction = (target.CenterPos - CurrentEntity.CenterPos).normalized;

            // With _useKnockBack off the strength is zero, but the direction is still scaled by
            // knockback power.
            AttackEvent attackEvent = new AttackEventBuilder(CurrentEntity, CurrentEntity.Stat.AttackDamage.Value)
                .SetTarget(target)
                .SetStrength(_useKnockBack ? CurrentEntity.Stat.KnockBackPower.Value : 0)
                .SetDirection(direction.normalized * CurrentEntity.Stat.KnockBackPower.Value)
                .SetKnockBackTime(CurrentEntity.Stat.KnockBackTime.Value)
                .CalculateCritical(CurrentEntity)
                .Build();

            CreateEffectByLayer(target);

            damageTaker.TakeDamage(attackEvent);
            return true;
        }
        
        /// <summary>
        /// Called from Start and whenever Data is assigned: range follows AttackScale and arcAngle
        /// follows AttackValue.
        /// </summary>
        public void GetMonsterAttackInfo()
        {
            range = Data.AttackScale;
            arcAngle = Data.AttackValue;
        }

        public override void Execute(Vector2 direction)
        {
            base.Execute(direction);
            FlipByAgent.WatchAttackDirection(direction);
        }

        protected override void OnAttack(Vector2 direction)
        {
            // Passing range and angle as arguments makes clients draw the arc with the server's
            // values.
            RpcMonsterAttack(direction, range, arcAngle);
        }

        [ClientRpc]
        public void RpcMonsterAttack(Vector2 direction, float range, float arcAngle)
        {
            GoArcAttack(direction, range, arcAngle);
        }

        [ClientRpc]
        public void RpcMonsterAttackPos(Vector2 direction, float range, float arcAngle, Vector2 startPos)
        {
            GoArcAttack(direction, range, arcAngle, startPos);
        }
        
        public void ExecuteAttackAction()
        {
            if (Movement == null) return;
            _monsterStateController.AddStateCondition(MonsterState.StopMoveDuringAttack);
        }
        public void StartAttackAniAction()
        {
            
            
        }

        public void EndAttackAniAction()
        {
            // The stop-move condition is removed only for monsters with Movement, since only those
            // added it.
            if (Movement != null)
                _monsterStateController.RemoveStateCondition(MonsterState.StopMoveDuringAttack);
            OnAttackEnd();
        }

        public void QuitAttackAnimationState()
        {
            _monsterStateController.RemoveStateCondition(MonsterState.StopMoveDuringAttack);
        }
    }
}
