/*
 * Makes a monster drop a slowing honey floor at its feet instead of striking directly. OnAttack
 * calls SpawnHoneyFloor as a ClientRpc, so the floor is taken from the pool and initialised on
 * clients. It receives the owner entity, a radius read from the monster's AttackScale and the slow
 * factor. AttackTarget applies the same ownership and structure-targeting filters as the arc
 * attack before passing on to the base class.
 */
using Enemies;
using CyvaVan.Data;
using Mirror;
using UnityEngine;
using UnityEngine.Serialization;

namespace Attacks
{
    public class MonsterSlowPoop : Attack, IWithData<Data.MonsterEntity>, IMonsterAttack
    {
        [SerializeField]
        private HoneyFloorAttack _honeyFloor;
        [SerializeField]
        private float _slowFactor = 2f;
        Data.MonsterEntity _data;
        protected Movement Movement;
        private MonsterStateController _monsterStateController;
        private EntityType _originalTargetType;
        /// <summary>
        /// The floor radius; refreshed in Start and whenever Data is assigned.
        /// </summary>
        private float _range;

        protected virtual void Start()
        {
            Movement = GetComponent<Movement>();
            _monsterStateController = GetComponent<MonsterStateController>();
            GetMonsterAttackInfo();
        }

        public Data.MonsterEntity Data
        {
            get => _data ??= Database.Search<Data.MonsterEntity>(CurrentEntity.Data.Id);
            set
            {
                _data = value;
                GetMonsterAttackInfo();
            }
        }

        protected override bool AttackTarget(Entity target)
        {
            // Players are hit only by their owning instance and other entities only on the server,
            // so each hit happens on one machine.
            if (target is Player p)
            {
                if (!p.isOwned) return false;
            }
            else if (!NetworkServer.active) return false;
            // While the monster is going after a structure or nexus, players are not hit.
            if (SearchTarget.TargetEntity != null)
            {
                if ((SearchTarget.TargetEntity.EntityType == EntityType.Structure || SearchTarget.TargetEntity.EntityType == EntityType.Nexus) &&
                target.EntityType == EntityType.Player)
                {
                    return false;
                }
            }
            return base.AttackTarget(target);
        }

        public void GetMonsterAttackInfo()
        {
            _range = Data.AttackScale;
        }

        public override void Execute(Vector2 direction)
        {
            base.Execute(direction);
        }

        protected override void OnAttack(Vector2 direction)
        {
            SpawnHoneyFloor();
        }

        [ClientRpc]
        private void SpawnHoneyFloor()
        {
            // Each client takes its floor from the pool at the monster's position as seen there
            // when the call runs.
            var honeyFloor = PoolManager.Get<HoneyFloorAttack>(_honeyFloor, transform.position, Quaternion.identity);
            honeyFloor.Init(CurrentEntity, _range, _slowFactor);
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
