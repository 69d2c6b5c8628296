/*
 * Lunges the monster forward along the attack direction when its attack fires. It stops the
 * NavMeshAgent and scales the direction by the data's AheadValue. If a knock-back-layer collider
 * lies on that path it skips the move; otherwise it tweens the transform over Duration and resumes
 * the agent when the tween completes. Data is looked up lazily by the attacking entity's id.
 */
using DG.Tweening;
using Data;
using CyvaVan.Data;
using UnityEngine;

namespace AttackEffects
{
    public class AheadEffect : AttackEffect, IWithData<MonsterEntity>
    {
        private const float Duration = 0.1f;
        
        [SerializeField] private LayerMask knockBackLayerMask;

        private UnityEngine.AI.NavMeshAgent _navMeshAgent;
        private MonsterEntity _data;
        private Tweener _moveTweener;

        public MonsterEntity Data { get => _data ??= Database.Search<MonsterEntity>(Attack.CurrentEntity.Data.Id);
            set => _data = value;
        }
        
        protected override void Start()
        {
            base.Start();
            _navMeshAgent = GetComponent<UnityEngine.AI.NavMeshAgent>();
        }

        protected override void OnAttackEvent(Vector2 direction)
        {
            _navMeshAgent.isStopped = true;
            // The lunge length is the direction's length times AheadValue; a unit direction with
            // AheadValue 2 moves 2 units.
            var forward = direction * Data.AheadValue;

            if (Physics2D.Raycast(transform.position, forward, forward.magnitude, knockBackLayerMask))
                return;

            _moveTweener?.Kill();
            _moveTweener = transform.DOMove((Vector2)transform.position + forward, Duration).OnComplete(() =>
            {
                _navMeshAgent.isStopped = false;
            });
        }
    }
}
