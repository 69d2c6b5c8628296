/*
 * Performs a body charge. Execute sets the direction, plays the ready sound, clears any leftover
 * charge, raises the attack event, nearly halts the NavMeshAgent, shows a square warning from the
 * start point AttackScale units ahead, adds armor and sets Status to Attacking. OnAttack then
 * starts ChargeCorutine, which drives the agent straight along Direction each frame, hits each
 * hostile entity in range once and ends on a crash, on leaving Attacking or past AttackScale.
 * StopCharge undoes everything: armor, effect, sound, hit list and coroutine. _attackCoroutine
 * doubles as the flag that a charge is running.
 */
using System.Collections.Generic;
using Data;
using CyvaVan.Data;
using Mirror;
using UnityEngine;
using UnityEngine.AI;

namespace Attacks
{
    /// <summary>
    /// 맨몸 돌격 기능을 수행하도록 사용 가능합니다.
    /// </summary>
    public class ChargeAttack : Attack, IWithData<MonsterEntity>
    {
        /// <summary>
        /// Radius of the per-frame hit search and of the gizmo; half of it is the crash circle-cast
        /// radius, and it is also passed as the warning range's last size argument.
        /// </summary>
        [SerializeField] private float chargeAttackSize;

        /// <summary>
        /// Layers the crash circle cast in IsCrashed looks at; hits that do not resolve to an
        /// entity are ignored.
        /// </summary>
        [SerializeField] private LayerMask collisionLayer;

        /// <summary>
        /// Non-null only while a charge coroutine runs; StopCharge returns early when it is null,
        /// so stopping twice is harmless.
        /// </summary>
        Coroutine _attackCoroutine;

        SpriteRenderer _spriteRenderer;

        Vector2 _attackStartedPos;

        NavMeshAgent _navMeshAgent;

        RaycastHit2D[] _raycastHit2Ds;

        Movements.FlipByAgent _flipByAgent;
        [SerializeField] private ParticleSystem _chargeEffect;

        private MonsterEntity _data;

        SoundObject _soundObject;

        /// <summary>
        /// Keeps BuffSelf idempotent so the armor modifier is added once per charge and removed
        /// only after being added.
        /// </summary>
        private bool _isArmored;

        /// <summary>
        /// The exact modifier instance added, kept so the same one can be removed later.
        /// </summary>
        private StatModifier _statModifier;

        public MonsterEntity Data
        {
            // Looked up from Database by this entity's data id on first access and cached; the
            // setter can supply it instead.
            get => _data ?? (_data = Database.Search<MonsterEntity>(this.CurrentEntity.Data.Id));
            set => _data = value;
        }

        private void Start()
        {
            _spriteRenderer = GetComponentInChildren<SpriteRenderer>();

            _flipByAgent = GetComponent<Movements.FlipByAgent>();

            _navMeshAgent = GetComponent<NavMeshAgent>();
        }

        protected override void Awake()
        {
            base.Awake();
        }

        private void OnDrawGizmosSelected()
        {
            Gizmos.color = Color.red;
            Gizmos.DrawWireSphere(CurrentEntity.CenterPos, chargeAttackSize);
        }

        /// <summary>
        /// Dying ends any running charge so the armor buff, effect, sound and coroutine do not
        /// outlive the entity.
        /// </summary>
        protected override void OnDead(AttackEvent attackEvent)
        {
            base.OnDead(attackEvent);
            StopCharge();
        }

        /// <summary>
        /// requiresAuthority = false lets a caller without ownership ask the server to relay the
        /// punch sound to every client at this position.
        /// </summary>
        [Command(requiresAuthority = false)]
        public void CmdPlayAttackSound()
        {
            RpcPlayAttackSound();
        }
        [ClientRpc]
        public void RpcPlayAttackSound()
        {
            _soundObject = SoundManager.Instance.PlaySound(new SoundData
            {
                SoundEnum = SoundEnum.Punch,
                Volume = 1.0f,
                MinDistance = 1.0f,
                Position = transform.position,
            });
        }

        public override void Execute(Vector2 direction)
        {
            // While already charging or stopped the request is ignored, so a running charge is
            // never restarted.
            if (Status == AttackStatus.Attacking || Status == AttackStatus.Stop)
            {
                return;
            }

            NetworkDirection = direction;
            RpcPlayChargeSound();
            // A no-op when no coroutine runs; otherwise it cleans up a leftover charge before the
            // new one is set up.
            StopCharge();
            AttackEvent();

            // Zero velocity and a destination only 0.1 units along Direction keep the agent almost
            // still while the warning is shown.
            _navMeshAgent.velocity = Vector3.zero;
            _navMeshAgent.SetDestination((Vector2)transform.position + Direction * 0.1f);

            // The start point feeds the distance limit in ChargeCorutine; the warning runs from it
            // to AttackScale units along Direction, e.g. AttackScale 5 facing right from (0,0)
            // ends at (5,0).
            _attackStartedPos = transform.position;
            Vector3 endRangePos = transform.position + (Vector3)Direction * Data.AttackScale;
            var range = WarningRangeManager.Instance.GetWarningRange(WarningType.Square, _attackStartedPos, endRangePos,
                0.833f, chargeAttackSize);
            WarningRangeManager.Instance.SpawnWarningRange(range);

            // Armor goes up before Status becomes Attacking; StopCharge takes it off again.
            BuffSelf(true);
            Status = AttackStatus.Attacking;
            AttackAnimation?.OnAttackReady();
        }

        //돌진 중에는 방어력 증가
        private void BuffSelf(bool value)
        {
            // Returns when already in the requested state, so repeated calls neither stack the
            // modifier nor remove it twice.
            if (_isArmored == value)
            {
                return;
            }

            _isArmored = value;
            if (value)
            {
                // +40 additive armor, with this component as the modifier's source.
                _statModifier = new StatModifierAdditive(this, 40f, StatOrderType.Additive);
                CurrentEntity.Stat[StatType.Armor].AddStatModifier(_statModifier);
                return;
            }

            CurrentEntity.Stat[StatType.Armor].RemoveStatModifier(_statModifier);
        }

        /// <summary>
        /// Starts the per-frame charge loop; only on an active server is the effect RPC sent and
        /// the attack animation called.
        /// </summary>
        protected override void OnAttack(Vector2 direction)
        {
            OnStartAttack();
            _attackCoroutine = StartCoroutine(ChargeCorutine());

            if (NetworkServer.active)
            {
                RpcPlayChargeEffect(direction);
                AttackAnimation?.OnAttack();
            }
        }

        [ClientRpc]
        private void RpcPlayChargeEffect(Vector2 direction)
        {
            // Attaches the effect to the sprite's transform at zero offset and unit scale, then
            // rotates its left axis onto the direction, e.g. direction (1,0) gives a half turn.
            _chargeEffect.transform.SetParent(_spriteRenderer.transform);
            _chargeEffect.transform.localPosition = Vector3.zero;
            _chargeEffect.transform.localScale = Vector3.one;
            Quaternion rotation = Quaternion.FromToRotation(Vector2.left, direction);
            _chargeEffect.transform.rotation = rotation;
            _chargeEffect.Play();
        }

        protected override void Update()
        {
            base.Update();

            //방향이 변하는 것에 따라 이펙트 방향 변경
            if (Status == AttackStatus.Attacking && _chargeEffect.isPlaying)
            {
                _chargeEffect.transform.rotation = Quaternion.FromToRotation(Vector2.left, Direction);
            }
        }

        [ClientRpc]
        private void RpcStopChargeEffect()
        {
            _chargeEffect.Stop();
            // Unparents the stopped effect so it no longer moves with the sprite.
            _chargeEffect.transform.SetParent(null);
        }

        [ClientRpc]
        public void RpcPlayChargeSound()
        {
            _soundObject = SoundManager.Instance.PlaySound(new SoundData
            {
                SoundEnum = SoundEnum.ChargeReady,
                Volume = 1.0f,
                MinDistance = 1.0f,
                Position = transform.position,
            });
        }

        [ClientRpc]
        private void RpcStopChargeSound()
        {
            // _soundObject is overwritten by both the ready and the punch sound RPCs, so this
            // stops whichever of them was started last.
            if (_soundObject != null)
            {
                _soundObject.StopSound(true, 0.5f);
            }
        }

        /// <summary>
        /// Runs only while a charge exists. When Status is Stop the agent's destination is pinned
        /// to its current position; then armor is removed, effect and sound are stopped on clients,
        /// the hit list is cleared so the next charge can hit the same entities, the coroutine is
        /// stopped and forgotten, and OnAttackEnd is called. If the crash and distance checks both
        /// fire in one frame, the second call returns early.
        /// </summary>
        private void StopCharge()
        {
            if (_attackCoroutine == null)
            {
                return;
            }

            if (Status == AttackStatus.Stop)
            {
                _navMeshAgent.SetDestination(transform.position);
            }

            BuffSelf(false);
            RpcStopChargeEffect();
            RpcStopChargeSound();

            _attackedEntity.Clear();
            StopCoroutine(_attackCoroutine);
            _attackCoroutine = null;
            OnAttackEnd();
        }

        /// <summary>
        /// Entities hit during the current charge; each takes damage at most once per charge.
        /// </summary>
        private readonly List<Entity> _attackedEntity = new List<Entity>();

        System.Collections.IEnumerator ChargeCorutine()
        {
            // Charge velocity is fixed at the start, e.g. Direction (1,0) and AttackValue 8 give
            // (8,0); a later Direction change only affects the stop checks and the effect.
            Vector2 targetVelocity = Direction * this.Data.AttackValue;
            
            while (true)
            {
                // Resetting the destination one velocity-length ahead and forcing the velocity
                // every frame keeps the agent running straight at charge speed.
                _navMeshAgent.SetDestination(transform.position + (Vector3)targetVelocity);
                _navMeshAgent.velocity = targetVelocity + Vector2.one * 0.01f;
                // Searches around transform.position with radius chargeAttackSize; an entity is
                // recorded only after AttackTarget succeeds, so a failed hit is retried next
                // frame.
                foreach (Entity entity in EntityManager.GetAttackTargetsInRange(EntityType.All, chargeAttackSize, transform.position, 0.64f))
                {
                    //아군은 제외
                    if (entity.Team.IsCanAttack(CurrentEntity.Team) == false)
                    {
                        continue;
                    }

                    //이미 맞춘 엔티티는 제외
                    if (_attackedEntity.Contains(entity) == true)
                    {
                        continue;
                    }

                    if (AttackTarget(entity))
                    {
                        //공격 소리
                        CmdPlayAttackSound();
                        _attackedEntity.Add(entity);
                    }
                }

                //충돌 체크. 충돌시 돌진 중단
                if (IsCrashed() || this.Status != AttackStatus.Attacking)
                {
                    // Crash or Status leaving Attacking: the agent is pushed back along
                    // -Direction, the AttackPrefab effect spawns 0.4 units up, a StunEffect with
                    // value 2 is added to self, and the charge stops.
                    _navMeshAgent.velocity = -1 * Direction;
                    //충돌시 돌진 중단. 스턴 부여
                    EffectManager.Instance.CreateEffect((GameObject)this.Data.AttackPrefab, transform.position + Vector3.up * 0.4f,
                        Vector2.zero);
                    CurrentEntity.LastingEffectHolder.Add(new LastingEffects.StunEffect(CurrentEntity,2));
                    StopCharge();
                }

                // Past AttackScale from the start, or with no direction, the charge ends and the
                // agent keeps half the charge speed, e.g. AttackValue 8 leaves speed 4 along
                // Direction.
                if(Vector2.Distance(_attackStartedPos,transform.position) > Data.AttackScale ||
                   Direction == Vector2.zero)
                {
                    //아예 꺼짐
                    _navMeshAgent.velocity = 1 * 0.5f * Data.AttackValue * Direction;
                    StopCharge();
                }

                yield return null;
            }
        }

        /// <summary>
        /// Casts a circle of radius chargeAttackSize/2 0.2 units forward. A StructureEntity counts
        /// as a crash without damage; any other entity whose type flags include Structure is
        /// attacked once and also counts as a crash.
        /// </summary>
        private bool IsCrashed()
        {
            _raycastHit2Ds = Physics2D.CircleCastAll(transform.position, chargeAttackSize / 2, Direction, 0.2f,
                collisionLayer);

            foreach (var raycastHit2D in _raycastHit2Ds)
            {
                Entity entity = EntityManager.Instance.GetEntityByCollider(raycastHit2D.collider);
                if (entity == null)
                {
                    continue;
                }

                if (entity is StructureEntity structureEntity && structureEntity != null)
                {
                    return true;
                }
                else if (entity.Data.EntityType.HasFlagNonAlloc(EntityType.Structure))
                {
                    AttackTarget(entity);
                    return true;
                }
            }
            _raycastHit2Ds = null;
            return false;
        }
    }
}
