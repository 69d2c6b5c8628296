/*
 * Tutorial step that spawns an ore entity at a fixed point, points the move and mining sub-phases
 * at it, and runs those two in order. When the step ends, any ore still present is detached from
 * the handler and removed.
 */
using System.Collections.Generic;
using CyvaVan.Data;
using UnityEngine;

namespace _02.Scripts.Tutorial.Root
{
    public class CollectOrePhase : PhaseQueue, IRootPhase, IUIPhase
    {
        [SerializeField] private string phaseName = "Phase_CollectOre";
        [SerializeField] private Transform oreSpawnPoint;
        [SerializeField] private MoveToPhase moveToOrePhase;
        [SerializeField] private MineOrePhase miningOrePhase;
        private LivingEntity _oreEntity;

        public string RootPhaseName => phaseName;

        protected override void OnStartPhase()
        {
            SpawnOre();
            RunPhaseQueue(moveToOrePhase, miningOrePhase);
        }

        private void SpawnOre()
        {
            global::Data.Items.Item data = Database.Search<global::Data.Items.Item>("Item_Ore");
            _oreEntity = ItemDataExtension.Spawn(data, oreSpawnPoint.position, Quaternion.identity).GetComponent<LivingEntity>();
            moveToOrePhase.target = _oreEntity.transform;
            miningOrePhase.target = _oreEntity;
            
            // The death handler is attached only while the phase reports running. It does nothing
            // but detach itself from the dying entity.
            if (IsRunning)
            {
                _oreEntity.OnServerDeadEvent += OnOreDead;
            }
        }

        private void OnOreDead(AttackEvent attackEvent)
        {
            if (attackEvent.target is not LivingEntity entity)
                return;
            
            entity.OnServerDeadEvent -= OnOreDead;
        }

        protected override void OnEndPhase()
        {
            // Unity's null check also covers an ore that was already destroyed, in which case
            // nothing is left to remove.
            if (!_oreEntity)
                return;
            
            _oreEntity.OnServerDeadEvent -= OnOreDead;
            _oreEntity.GetComponent<Item>().Remove();
        }
    }
}
