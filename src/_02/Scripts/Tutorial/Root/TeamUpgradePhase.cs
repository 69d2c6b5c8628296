/*
 * Team upgrade tutorial step: it spawns an upgrader, targets an existing ore item for pick-up, and
 * runs the pick-up, throw and badge-upgrade sub-phases. It then starts the upgrader's collect
 * session. While the step runs, Update respawns an ore entity whenever none is alive and the
 * session still needs more ore items than are lying around. Ending the step removes the ore
 * entity, the upgrader and every remaining ore item.
 */
using System.Collections.Generic;
using System.Linq;
using CyvaVan.Data;
using _02.Scripts.Tutorial;
using ItemDetector;
using UnityEngine;
using UnityEngine.Timeline;
using Debug = UnityEngine.Debug;

namespace _02.Scripts.Tutorial.Root
{
    public class TeamUpgradePhase : PhaseQueue, IRootPhase, IUIPhase
    {
        [SerializeField] private string phaseName = "Phase_TeamUpgrade";
        [SerializeField] private Transform oreSpawnPoint;
        [SerializeField] private Transform upgraderSpawnPoint;
        [SerializeField] private PickupNearestPhase pickupPhase;
        [SerializeField] private ThrowPhase throwPhase;
        [SerializeField] private BadgeUpgradePhase upgradeCampPhase;

        private Upgrader _upgrader;
        private LivingEntity _oreEntity;

        public string RootPhaseName => phaseName;

        protected override void OnStartPhase()
        {
            // 목표를 위한 "요철 자동 수급기" 생성 
            global::Data.Items.Item upgraderData = Database.Search<global::Data.Items.Item>("Item_Upgrader");
            _upgrader = ItemDataExtension.Spawn(upgraderData, upgraderSpawnPoint.position, upgraderSpawnPoint.rotation)
                .GetComponent<Upgrader>();
            
            // 팀원이 자료 수집해 "요철 자동 수급기"에 작동시키는 시나리오 진행
            pickupPhase.target = ItemManager.Items.First(x => x.id == "Item_OreItem");
            // The pick-up target just above uses First, which throws unless at least one
            // Item_OreItem exists when the step starts. The throw target is the upgrader's
            // OreCollector.
            throwPhase.target = _upgrader.GetComponent<OreCollector>();
            RunPhaseQueue(pickupPhase, throwPhase, upgradeCampPhase);

            // The session starts after the sub-phases are queued. Update reads its IsAvailable to
            // decide on respawning.
            _upgrader.StartCollectSession();
        }

        private void Update()
        {
            if (!IsRunning)
                return;

            var currentOres = ItemManager.Items.Where(x => x.id == "Item_OreItem");
            
            // 현재 요철 광석이 전부 소모되었을 때 다시 스폰
            bool isAvaliableOreSpawn = !_oreEntity || !_oreEntity.gameObject.activeInHierarchy;
            
            // Only one ore entity exists at a time: a new one spawns only after the previous one
            // is destroyed or inactive.
            if (isAvaliableOreSpawn && _upgrader != null)
            {
                // Example: with NeededAmount 3, 2 ore items lying around and no live ore entity, 2
                // < 3 holds, so a new ore spawns if the session is available.
                bool isNeededOre = _upgrader.ItemCollector.Session.IsAvailable
                                   && currentOres.Count() < _upgrader.ItemCollector.NeededAmount;
                
                if (isNeededOre)
                {
                    SpawnOre();
                }
            }
        }

        private void SpawnOre()
        {
            global::Data.Items.Item oreData = Database.Search<global::Data.Items.Item>("Item_Ore");
            _oreEntity = ItemDataExtension.Spawn(oreData, oreSpawnPoint.position, oreSpawnPoint.rotation)
                .GetComponent<LivingEntity>();
            
            // 실행중인 경우, 죽었을 때 기존의 스폰 설정은 취소해버리기
            if (IsRunning)
            {
                _oreEntity.OnServerDeadEvent += OnOreDead;
            }
        }

        private void OnOreDead(AttackEvent attackEvent)
        {
            if (attackEvent.target is not LivingEntity entity)
                return;
            
            // The handler only detaches itself. Respawning is left to Update.
            entity.OnServerDeadEvent -= OnOreDead;
        }

        protected override void OnEndPhase()
        {
            if (_oreEntity)
            {
                _oreEntity.OnServerDeadEvent -= OnOreDead;
                _oreEntity.GetComponent<Item>().Remove();
            }
            
            if (_upgrader)
            {
                _upgrader.GetComponent<Item>().Remove();
            }

            var oreItems = ItemManager.Items.Where(x => x.id == "Item_OreItem");
            
            // The Unity null check skips ore items that were already destroyed.
            foreach (var ore in oreItems)
            {
                if (ore)
                {
                    ore.Remove();
                }
            }
        }
    }
}
