/*
 * Tracks and shows how many enemies remain during the night. The server sets a synced count from
 * the wave's total when a day starts, recounts live enemies when night begins, and adjusts the
 * count on each enemy spawn or kill. Clients get the value through the SyncVar hook, which
 * refreshes the text and shakes the panel at low counts. Day-cycle changes slide and fade the
 * panel in at night and out when day comes. All subscriptions wait until the local player is
 * initialized, and the first count waits until every player has loaded.
 */
using System;
 using Cysharp.Threading.Tasks;
 using DG.Tweening;
 using Mirror;
 using Scripts.Dungeon;
 using TMPro;
 using UnityEngine;
 
 namespace Scripts.UI
 {
     public class RemainMonsterUI : NetworkBehaviour
     {
         [SerializeField] private Transform shakeParent;
         [SerializeField] private LanguageText remainTimeText;
         /// <summary>
         /// Starts at 30 and stays there until the server first computes a real count.
         /// </summary>
         [SyncVar(hook = nameof(OnEntityCountChanged))] private int _entityCount = 30;
         
         private CanvasGroup _canvasGroup;
         /// <summary>
         /// Resting position captured in Start; both slide animations move relative to it.
         /// </summary>
         private Vector3 _initPosition;
         
         private void Awake()
         {
             _canvasGroup = GetComponent<CanvasGroup>();
         }
 
         private void Start()
         {
             PlayerManager.OnLocalPlayerInitialized += OnLocalPlayerInitialized;
             _initPosition = transform.position;
         }
 
         private void OnLocalPlayerInitialized()
         {
             var dayCycleManager = NetworkSingleton<DayCycleManager>.Instance;
             dayCycleManager.OnStatusChanged += OnDayStatusChanged;
             dayCycleManager.OnStatusChanging += OnDayStatusChanging;
             dayCycleManager.OnDayStart += GetAllEnemiesCount;
             LivingEntityManager.OnServerKill += OnServerKill;
             GlobalEvent.OnSpawnedLivingEntityEvent += OnSpawnedLivingEntity;
             // Fire-and-forget task that holds the first count until PlayerManager reports every
             // player loaded.
             UniTask.Void(async () =>
             {
                 await UniTask.WaitUntil(() => PlayerManager.IsAllLoaded);
                 GetAllEnemiesCount(dayCycleManager.DayCount);
             });
         }
         
         private void OnDayStatusChanging(DayCycleType daycycletype)
         {
             if(daycycletype != DayCycleType.Day) return;
             HideRemainTimeText();
         }
         
         /// <summary>
         /// Only the server changes the count. Manager-type summons are skipped, to match the wave
         /// total, which also leaves them out.
         /// </summary>
         private void OnSpawnedLivingEntity(LivingEntity entity)
         {
             if (!NetworkServer.active) return;
             if (entity.Summonable == null) return;
             if(entity.Summonable.SummonType == SummonType.Manager) return;
             _entityCount = _entityCount + 1;
             UpdateText(_entityCount);
         }
 
         private void OnServerKill(AttackEvent attackEvent)
         {
             if(attackEvent.target == null) return;
             if(attackEvent.target.Team != TeamType.Enemy) return;
             // Killed manager-type summons are ignored, mirroring the spawn rule, so the count
             // does not fall below the enemies it ever counted.
             if(attackEvent.target is LivingEntity { Summonable: { SummonType: SummonType.Manager } }) return;
             
             _entityCount = _entityCount - 1;
             UpdateText(_entityCount);
         }
 
         private void OnDayStatusChanged(DayCycleType cycleType)
         {
             if (cycleType == DayCycleType.Night)
             {
                 ShowRemainTimeText();
                 // Night replaces the wave-based estimate with the number of enemies actually
                 // alive on the server.
                 if (isServer)
                     UpdateLivingEnemyCount();
             }
         }
         
         [Server]
         private void UpdateLivingEnemyCount()
         {
             _entityCount = MonoSingleton<EntityManager>.Instance.ObservableEnemies.Count;
             UpdateText(_entityCount);
         }
 
         private void GetAllEnemiesCount(int dayCount)
         {
             if (!NetworkServer.active) return;
             
             var waveInfo = NetworkSingleton<WaveManager>.Instance.CurrentWaveInfo;
             // Example: a wave of 20 with 3 manager-type units gives 17. If night is already
             // running, the live recount below overrides this.
             _entityCount = waveInfo.TotalCount - waveInfo.TotalManagerTypeCount;
 
             if (NetworkSingleton<DayCycleManager>.Instance.DayCycleType == DayCycleType.Night)
             {
                 UpdateLivingEnemyCount();
             }
         }
         
         private void ShowRemainTimeText()
         {
             // Unity's overloaded equality makes a destroyed component compare equal to null, so
             // late event callbacks stop here.
             if (this == null) return;
             
             // Finishing any running tweens first keeps an unfinished slide from fighting the
             // position reset.
             transform.DOComplete(true);
             // Drops in from 2 units above with an overshooting ease, while fading from 0 to 1
             // over one second.
             transform.position = _initPosition + Vector3.up * 2;
             _canvasGroup.DOFade( 1, 1f).From(0).SetLink(gameObject);
             transform.DOMoveY(_initPosition.y, 1).SetEase(Ease.OutBack).SetLink(gameObject);
             UpdateText(_entityCount);
         }
         
         private void HideRemainTimeText()
         {
             if (this == null) return;
             
             transform.DOComplete(true);
             transform.position = _initPosition;
             _canvasGroup.DOFade( 0, 1f).From(1).SetLink(gameObject);
             transform.DOMoveY(_initPosition.y + 2, 1).SetEase(Ease.InBack).SetLink(gameObject);
         }
         
         private void OnDestroy()
         {
             PlayerManager.OnLocalPlayerInitialized -= OnLocalPlayerInitialized;
             // The day-cycle singleton may already be gone during teardown, so it is checked
             // before unsubscribing.
             if (NetworkSingleton<DayCycleManager>.IsExist)
             {
                 NetworkSingleton<DayCycleManager>.Instance.OnStatusChanged -= OnDayStatusChanged;
                 NetworkSingleton<DayCycleManager>.Instance.OnStatusChanging -= OnDayStatusChanging;
             }
             LivingEntityManager.OnServerKill -= OnServerKill;
             GlobalEvent.OnSpawnedLivingEntityEvent -= OnSpawnedLivingEntity;
             
             _canvasGroup.DOKill();
             transform.DOKill();
         }
 
         private void UpdateText(int entityCount)
         {
             if (!NetworkSingleton<DayCycleManager>.IsExist) return;
             if (NetworkSingleton<DayCycleManager>.Instance.DayCycleType == DayCycleType.Day) return;
             string countText = $"{entityCount}";
             // Five or fewer shows red. For example, 5 is red and 6 is yellow.
             string colorText = entityCount <= 5 ? "red" : "yellow";
             
             remainTimeText.SetParam(colorText,
                     countText);
         }
 
         private void OnEntityCountChanged(int oldCount, int entityCount)
         {
             if (entityCount <= 5)
             {
                 // Loops forever until the count rises above 5 and the DOKill below stops it.
                 shakeParent.DOShakePosition(5, 3, 25, 90, false, false).SetLoops(-1);
             }
             else
             {
                 shakeParent.DOKill();
             }
     
             // 남은 몬스터 처리
             UpdateText(entityCount);
         }
     }
 }
