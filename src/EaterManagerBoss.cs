/*
 * Runs a splitting-boss fight through its own hidden, invincible entity, which spawns a
 * first-stage eater. Each eater that dies drops jelly items and is replaced by RealSpawnCount
 * eaters of the next stage in _eaterStageOrder, until the last stage. The manager's health bar
 * mirrors the whole remaining pool: each live eater's health plus the precomputed health of every
 * eater it will still split into. When the last eater falls with nothing pending, one large jelly
 * drops, and eating it kills every eater and runs the manager's death against the eating player.
 * Merged small jellies come back as last-stage eaters.
 */
using Cysharp.Threading.Tasks;
using Data;
using Data.Items;
using CyvaVan.Data;
using CyvaVan.GameLog;
using CyvaVan.Util;
using Mirror;
using R3;
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public class EaterManagerBoss : BossBase
{
    /// <summary>
    /// Tuning for one eater stage, looked up by BossID through _eaterInfoCache; RealSpawnCount is
    /// read only for stages after the first, as the number spawned when the previous stage dies.
    /// </summary>
    [Serializable]
    private class EaterStageData
    {
        public string BossID;
        public int RealSpawnCount;

        // 카메라 값
        public float CameraValue;

        // 점액 드랍하는 기본 양
        public int JellyDropCount;

        #region 공격 관련
        /// <summary>
        /// Base value for SetAttackSpeed; each spawn adds a uniform offset within plus or minus
        /// AttackSpeedErrorRange.
        /// </summary>
        public float AttackSpeed;
        public float AttackSpeedErrorRange;
        #endregion

        public float CameraShakeStrength;

        public EaterStageData(string bossId, int realSpawnCount, float cameraValue, int jellyDropCount,
                              float attackSpeed, float attackSpeedErrorRange, float cameraShakeStrength)
        {
            BossID = bossId;
            RealSpawnCount = realSpawnCount;
            CameraValue = cameraValue;
            JellyDropCount = jellyDropCount;
            CameraShakeStrength = cameraShakeStrength;
            AttackSpeed = attackSpeed;
            AttackSpeedErrorRange = attackSpeedErrorRange;
        }
    }

    // 이터
    [SerializeField] float _maxThrowRange = 5f;
    [SerializeField] float _minThrowRange = 4f;
    /// <summary>
    /// Effect shown on every client where merged jellies become a new eater.
    /// </summary>
    private readonly LazyAddressable<GameObject> _eaterSpawnEffect = new("EaterSpawnEffect");

    // 캐시된 값들
    private float[] _cachedDescendantHealths = Array.Empty<float>();

    // 인덱스 캐싱
    private Dictionary<string, int> _stageIdToIndex = new Dictionary<string, int>();

    public static readonly string SmallFoodItemID = "Item_EaterJelly_Small";
    public static readonly string LastFoodItemID = "Item_EaterJelly_Large";

    [SerializeField] private int _maxSpawnedBossCount = 20;
    [SerializeField] private int _maxSpawnedJellyCount = 40;

    private readonly System.Random _randomGenerator = new System.Random();

    /// <summary>
    /// Live eaters whose Init has run; entries leave through CleanupDeadBoss, and the health total,
    /// camera choice and last-jelly check all read this list.
    /// </summary>
    private List<EaterBoss> _spawnedEaterBosses = new List<EaterBoss>();

    // Data.LivingEntity Data의 Id값을 key로 사용
    private Dictionary<string, EaterStageData> _eaterInfoCache = new Dictionary<string, EaterStageData>();

    /// <summary>
    /// ProcessBossDeath treats the last entry as the final stage while progression follows
    /// _eaterStageOrder, so both end with the same ID; every ID in the order needs an entry here,
    /// since Awake and SpawnBoss index _eaterInfoCache directly and throw on a missing key.
    /// </summary>
    [SerializeField]
    private EaterStageData[] _eaterInfos = new EaterStageData[]
    {
        new EaterStageData("Entity_Eater_100%_195", 1, 7f,   7, 1, 0.2f, 2.5f),
        new EaterStageData("Entity_Eater_50%_192", 2,  6f,   5, 1, 0.2f, 1.5f),
        new EaterStageData("Entity_Eater_25%_193", 2,  6f,   5, 1, 0.2f, 1f),
        new EaterStageData("Entity_Eater_12.5%_194", 2,5f,   4, 1, 0.2f, 0.5f),
    };

    /// <summary>
    /// Chance that each last-stage jelly after the first is dropped; the first always drops.
    /// </summary>
    [SerializeField] private float _lastSizeDropChance = 0.7f;

    [SerializeField]
    private string[] _eaterStageOrder = new string[]
    {
        "Entity_Eater_100%_195",
        "Entity_Eater_50%_192",
        "Entity_Eater_25%_193",
        "Entity_Eater_12.5%_194"
    };

    /// <summary>
    /// Starts at int.MaxValue so the first CheckCameraValue always differs and applies a camera
    /// size.
    /// </summary>
    private int _currentMinIndex = int.MaxValue;

    // 실질적인 체력
    private JellyItemController _jellyItemController;
    private float _maxHealth;

    // 정확한 체력 계산을 위한 캐시
    private float[] _cachedMaxHealths;
    /// <summary>
    /// Eaters requested by SpawnNextBoss whose Init has not run yet; while above zero it blocks the
    /// large jelly and keeps the health bar from dropping between a death and its children's
    /// arrival.
    /// </summary>
    private int _pendingSpawnCount;
    /// <summary>
    /// Full pool captured when a first-stage eater initializes, used as the floor for the bar's
    /// maximum.
    /// </summary>
    private float _calculatedMaxHealth;

    // 광폭화 기준이 되는 점액 수
    [SerializeField] private int _madCount = 6;

    /// <summary>
    /// Set while a large jelly is out so only one drops; cleared when it is eaten or removed.
    /// </summary>
    [HideInInspector] private bool _lastJellyDropped;

    protected override void Awake()
    {
        base.Awake();

        // 기존 Dictionary 초기화 (실수로 비울 수도 있는사태를 방지)
        _stageIdToIndex.Clear();

        // 키값 매핑 (O(1) 조회를 위해)
        for (int i = 0; i < _eaterStageOrder.Length; i++)
        {
            _stageIdToIndex[_eaterStageOrder[i]] = i;
        }

        // EaterInfos를 Id값을 설정하도록 변경
        foreach (var info in _eaterInfos)
        {
            _eaterInfoCache[info.BossID] = info;
        }

        // pre-calculated reverse iteration for descendant health using
        int stageCount = _eaterStageOrder.Length;
        _cachedMaxHealths = new float[stageCount];
        _cachedDescendantHealths = new float[stageCount];

        // Multiplier 값 캐시 추가
        float healthMultiplier = GetCurrentMultipliers().hp;

        for (int i = 0; i < stageCount; i++)
        {
            // Per-stage max health from the database, scaled by the current hp multiplier.
            _cachedMaxHealths[i] = Database.Search<Data.LivingEntity>(_eaterStageOrder[i]).Stats[StatType.MaxHealth] * healthMultiplier;
        }

        // Walks backward so each stage holds the health of every eater it will still split into:
        // with spawn counts of 2 and healths 50, 25, 10 for stages 1 to 3, stage 3 gets 0, stage 2
        // gets 2*(10+0)=20, stage 1 gets 2*(25+20)=90 and stage 0 gets 2*(50+90)=280.
        for (int i = stageCount - 2; i >= 0; i--)
        {
            int nextIndex = i + 1;
            string nextId = _eaterStageOrder[nextIndex];
            var nextInfo = _eaterInfoCache[nextId];

            float nextTotal = _cachedMaxHealths[nextIndex] + _cachedDescendantHealths[nextIndex];

            _cachedDescendantHealths[i] = nextInfo.RealSpawnCount * nextTotal;
        }

        CurrentEntity.OnLivingEntityInitialized += HandleLivingEntityInitialized;

        _jellyItemController = GetComponent<JellyItemController>();
        _jellyItemController.OnMergeJelliesAtPosition += SpawnMiniJelly;
    }

    protected override void OnDestroy()
    {
        base.OnDestroy();

        if (CurrentEntity != null)
        {
            CurrentEntity.OnLivingEntityInitialized -= HandleLivingEntityInitialized;
        }

        if (_jellyItemController != null)
        {
            _jellyItemController.OnMergeJelliesAtPosition -= SpawnMiniJelly;
        }

        foreach (var eater in _spawnedEaterBosses)
        {
            if (eater != null && eater.CurrentEntity != null)
            {
                eater.CurrentEntity.OnLivingEntityDeadGoodbye -= OnLivingEntityDead;
                eater.CurrentEntity.OnClientHealthChanged -= OnClientHealthChanged;
                eater.CurrentEntity.OnLivingEntityInitialized -= HandleLivingEntityInitialized;
            }
        }

        _spawnedEaterBosses.Clear();
    }

    /// <summary>
    /// On the server only, hides the manager's own entity and makes it invincible, then starts the
    /// chain with the first-stage eater; from then on its health only mirrors the eaters through
    /// OnClientHealthChanged.
    /// </summary>
    private void HandleLivingEntityInitialized()
    {
        if (!NetworkServer.active)
            return;

        CurrentEntity.IsInvincible = true;
        CurrentEntity.IsHide.Active(this);

        SpawnStartBoss();
    }

    public void SpawnItem(Vector3 startPosition, bool isLastFood = false)
    {
        string foodID = isLastFood ? LastFoodItemID : SmallFoodItemID;
        var item = Database.Search<Data.Items.Item>(foodID).Spawn(startPosition, Quaternion.identity);

        // 마지막 음식일 경우 이벤트 처리
        if (isLastFood)
        {
            // Only the large jelly is wired to end the fight when eaten and to clear
            // _lastJellyDropped when removed.
            item.OnEatEvent += OnLastJellyEat;
            item.OnRemoveEvent += OnLastJellyRemoved;
        }

        // Landing distance is uniform between the two ranges, e.g. 4 and 5 with NextDouble 0.5
        // gives 4.5, at a uniform random angle in the XY plane.
        float randomRange       = _minThrowRange +
                                  (_maxThrowRange - _minThrowRange) * (float)_randomGenerator.NextDouble();
        float angle             = (float)_randomGenerator.NextDouble() * 2f * Mathf.PI;
        float offsetX           = Mathf.Cos(angle) * randomRange;
        float offsetY           = Mathf.Sin(angle) * randomRange;
        Vector3 finalPosition   = new Vector3(startPosition.x + offsetX, startPosition.y + offsetY, startPosition.z);

        if (!WorldBound.IsIn(finalPosition))
            finalPosition = WorldBound.FindClosestEdgePoint(finalPosition);
        
        item.ThrowToPoint(finalPosition, 0.5f, 8f);

        _jellyItemController.AddJelly(item);
    }

    private void OnLastJellyEat(object sender, ItemEventArgs e)
    {
        e.Item.OnEatEvent -= OnLastJellyEat; // 1회용이므로 제거

        _lastJellyDropped = false;

        if (!NetworkServer.active)
            return;

        ItemHolder itemHolder = e.ItemHolder;
        Player playerToKill = null;

        if (itemHolder != null)
        {
            playerToKill = itemHolder.GetComponent<Player>();
        }

        // If the eater is not a Player, a random available player is chosen, then a random entry
        // from all players, so the fight still ends whenever any player can be picked.
        if (playerToKill == null)
        {
            var initialPlayers = PlayerManager.GetAvailablePlayers();
            if (initialPlayers != null && initialPlayers.Count() > 0)
                playerToKill = initialPlayers.RandomPick();

            if (playerToKill == null)
            {
                var allPlayers = PlayerManager.Players;
                if (allPlayers is not null && allPlayers.Count > 0)
                {
                    playerToKill = allPlayers.RandomPick()?.Player;
                }
            }
        }

        if (playerToKill != null)
        {
            Dead(playerToKill);
        }
    }

    private void OnLastJellyRemoved(object sender, ItemEventArgs e)
    {
        e.Item.OnRemoveEvent -= OnLastJellyRemoved;
        e.Item.OnEatEvent -= OnLastJellyEat;

        _lastJellyDropped = false;
    }

    private void KillAllBosses()
    {
        // Iterates backward so indices stay valid if a kill removes its entry through
        // CleanupDeadBoss.
        for (int i = _spawnedEaterBosses.Count - 1; i >= 0; i--)
        {
            _spawnedEaterBosses[i].CurrentEntity.Kill();
        }
    }

    private void Dead(Player player)
    {
        KillAllBosses();
        _jellyItemController.RemoveAllJellies();

        AttackEvent attackEvent = new AttackEvent(player, 999, Vector2.zero, Vector2.zero);
        
        GetComponentInChildren<EaterDeadProductionDirector>().TargetPlayer = player;

        CurrentEntity.DeathProcessing(attackEvent);
    }

    private void OnLivingEntityDead(LivingEntity livingEntity, AttackEvent attackEvent)
    {
        // Cleanup runs first so the dying eater is already out of the list when ProcessBossDeath
        // checks whether any eater remains.
        CleanupDeadBoss(livingEntity);

        string livingEntityID = livingEntity.Data.Id;

        // EaterInfo 찾기
        if (!_eaterInfoCache.TryGetValue(livingEntityID, out EaterStageData eaterInfo))
        {
            return;
        }

        // An eater credited with its own death counts as self-destruct and drops one extra jelly.
        bool isSelfDestruct = attackEvent.attacker == livingEntity;
        ProcessBossDeath(eaterInfo, livingEntity.transform.position, isSelfDestruct);

        if (_stageIdToIndex.TryGetValue(livingEntityID, out int currentStageIndex))
        {
            HandleStageProgression(currentStageIndex, livingEntity.transform.position);
        }
    }

    // === Helper Methods ===

    private void CleanupDeadBoss(LivingEntity livingEntity)
    {
        livingEntity.OnLivingEntityDeadGoodbye -= OnLivingEntityDead;
        livingEntity.OnClientHealthChanged -= OnClientHealthChanged;

        // 리스트에서 제거 (역순)
        for (int i = _spawnedEaterBosses.Count - 1; i >= 0; i--)
        {
            if (_spawnedEaterBosses[i].CurrentEntity == livingEntity)
            {
                _spawnedEaterBosses.RemoveAt(i);
                break;
            }
        }
    }

    private void CheckCameraValue()
    {
        // Keeps the highest stage index among live eaters, the latest stage present, and uses that
        // stage's CameraValue.
        int minIndex = int.MinValue;

        // 1. 가장 작은 단계의 인덱스 찾기
        foreach (var eater in _spawnedEaterBosses)
        {
            if (_stageIdToIndex.TryGetValue(eater.CurrentEntity.Data.Id, out int index))
            {
                if (index > minIndex) minIndex = index;
            }
        }

        // 2. 카메라값이 갱신될 경우에만 계산
        if (minIndex != _currentMinIndex)
        {
            _currentMinIndex = minIndex;

            float calculatedValue;
            if (minIndex < _eaterStageOrder.Length)
            {
                string targetId = _eaterStageOrder[minIndex];
                calculatedValue = _eaterInfoCache[targetId].CameraValue;
            }
            else
            {
                calculatedValue = 7f;
            }

            var calculator = new LocalCalculatedValue.Calculator(this, calculatedValue, CalculateTypeEnum.Fix);
            var cinemachine = Define.CinemachineCamera;
            if (cinemachine != null)
            {
                // 기존 계산 제거 및 새로운 계산 추가
                cinemachine.OrthographicSizeValue.RemoveCalculatorFromSource(this, 0.6f);
                cinemachine.OrthographicSizeValue.AddCalculator(calculator, 0.6f);
            }
        }
    }

    private void ProcessBossDeath(EaterStageData eaterInfo, Vector3 deathPosition, bool isSelfDestruct)
    {
        // 마지막 이터인지 확인
        bool isFinalEater = _eaterInfos.Last() == eaterInfo;
        // The large jelly drops only for the final stage, once, and only when no eater is alive or
        // pending, so it marks the very last death.
        bool shouldDropLastJelly = isFinalEater && !_lastJellyDropped && CheckIsLastJelly();

        if (shouldDropLastJelly)
        {
            _lastJellyDropped = true;
            SpawnItem(deathPosition, isLastFood: true);
        }
        else
        {
            // Ordinary drops are skipped entirely while 20 eaters or 40 jellies, by default, are
            // already out.
            if (_spawnedEaterBosses.Count >= _maxSpawnedBossCount || _jellyItemController.GetJellies().Count >= _maxSpawnedJellyCount)
                return;

            int dropCount = isSelfDestruct ? eaterInfo.JellyDropCount + 1 : eaterInfo.JellyDropCount; // 자폭인 경우 1개 추가 드랍
            int spawnCount = 0;
            // E.g. a final-stage eater with JellyDropCount 4 that kills itself tries 5 drops: the
            // first always spawns and each later one has chance _lastSizeDropChance, 0.7 by
            // default, so about 3.8 on average.
            for (int i = 0; i < dropCount; i++)
            {
                // 마지막 이터는 첫 점액 이후부터 _lastSizeDropChance 이하의 확률로만 드랍
                if (!(_eaterInfos.Last() == eaterInfo && spawnCount > 0 && UnityEngine.Random.value > _lastSizeDropChance))
                {
                    SpawnItem(deathPosition);
                    spawnCount++;
                }
            }
        }
    }

    private bool CheckIsLastJelly()
    {
        // True only when the dying eater was the last live one and no SpawnNextBoss spawn is still
        // waiting for Init.
        return _spawnedEaterBosses.Count == 0 && _pendingSpawnCount == 0;
    }

    private void HandleStageProgression(int currentStageIndex, Vector3 position)
    {
        // 마지막 스테이지면 스킵
        if (currentStageIndex == _eaterStageOrder.Length - 1)
            return;

        // 다음 보스 생성
        if (currentStageIndex >= 0)
        {
            string nextBossID = _eaterStageOrder[currentStageIndex + 1];
            var nextBossInfo = _eaterInfoCache[nextBossID];
            SpawnNextBoss(position, nextBossID, nextBossInfo.RealSpawnCount);
        }
    }

    private void SpawnNextBoss(Vector3 position, string nextBossID, int spawnCount)
    {
        // Counted before spawning so the pending total already covers the children while the
        // parent is gone.
        _pendingSpawnCount += spawnCount;

        // Children sit evenly on a unit circle: with 2 spawns the step is pi, giving offsets (1,0)
        // and (-1,0); z is set to 0.
        float angle = 2 * Mathf.PI / spawnCount;
        for (int i = 0; i < spawnCount; i++)
        {
            float currentAngle = angle * i;

            float offsetX = 1 * Mathf.Cos(currentAngle);
            float offsetY = 1 * Mathf.Sin(currentAngle);
            Vector3 spawnPosition = new Vector3(position.x + offsetX,
                                                position.y + offsetY, 0);

            var bossBase = SpawnBoss(nextBossID, spawnPosition) ??
                           throw new Exception("Spawned boss is not EaterBoss");

            if (IsAwakened)
                bossBase.ForceAwaken();

            bossBase.SpawnDirection = new Vector3(offsetX, offsetY, 0).normalized;
        }
    }

    /// <summary>
    /// Awakening is forwarded to every live eater; eaters spawned later get ForceAwaken in
    /// SpawnNextBoss and a faster attack in Init.
    /// </summary>
    protected override void TriggerAwakening()
    {
        base.TriggerAwakening();
        foreach (EaterBoss boss in _spawnedEaterBosses)
        {
            boss.ForceAwaken();
        }
    }

    public event Action<EaterBoss> OnStartEaterBossSpawned;

    private void SpawnStartBoss()
    {
        _spawnedEaterBosses.Clear();

        if (_eaterInfos.Length == 0)
            return;

        transform.position = new Vector3(-100,0,0);
        string startBossId = _eaterStageOrder[0];
        var initialBossBase = SpawnBoss(startBossId, new Vector3(100, 100, 0));

        initialBossBase.IsNewlySpawned = false;
        OnStartEaterBossSpawned?.Invoke(initialBossBase);
    }

    [ClientRpc]
    private void RpcSpawnEffect(Vector3 position)
    {
        EffectManager.Instance.CreateEffect(_eaterSpawnEffect.Value, position, Quaternion.identity, default, -1f);
    }

    /// <summary>
    /// Each merge spawns a last-stage eater at the merge point, flagged as merged and made mad when
    /// more than _madCount jellies remain, 6 by default; it is not counted in _pendingSpawnCount.
    /// </summary>
    private void SpawnMiniJelly(Vector3 position)
    {
        var lastBossId = _eaterStageOrder[_eaterStageOrder.Length - 1];
        var bossBase = SpawnBoss(lastBossId, position);
        bossBase.IsNewlySpawned = false;
        bossBase.IsMergedBoss = true;

        if (_jellyItemController.JellyCount > _madCount)
        {
            bossBase.IsMad = true;
        }

        if (NetworkServer.active)
        {
            RpcSpawnEffect(position);
        }
    }

    private EaterBoss SpawnBoss(string bossID, Vector3 position)
    {
        // Any spawn lacking EaterBoss throws, so callers never receive null.
        var bossBase = WaveManager.SpawnMonster(bossID, position, SummonType.Monster, PingType.Boss).GetComponent<EaterBoss>()
                       ?? throw new Exception("Spawned boss is not EaterBoss");
        var bossEntity = bossBase.CurrentEntity;
        // Init waits for the entity's own initialization event and unsubscribes itself, so it runs
        // once per spawn.
        void Init()
        {
            // E.g. AttackSpeed 1 with error range 0.2 gives 0.8 to 1.2, and 2.8 to 4.2 once
            // awakened.
            float speed = _eaterInfoCache[bossID].AttackSpeed +
                          UnityEngine.Random.Range(-_eaterInfoCache[bossID].AttackSpeedErrorRange, _eaterInfoCache[bossID].AttackSpeedErrorRange);
            if (IsAwakened)
                speed *= 3.5f;
            bossBase.SetAttackSpeed(speed);

            _spawnedEaterBosses.Add(bossBase);

            bossEntity.OnLivingEntityInitialized -= Init;
            
            // Unsubscribing first keeps the death and health handlers from being attached twice.
            bossEntity.OnLivingEntityDeadGoodbye -= OnLivingEntityDead;
            bossEntity.OnClientHealthChanged -= OnClientHealthChanged;

            bossEntity.OnLivingEntityDeadGoodbye += OnLivingEntityDead;
            bossEntity.OnClientHealthChanged += OnClientHealthChanged;

            // Refreshes the manager's bar now that the new eater counts toward the total.
            OnClientHealthChanged(0);

            // Clamped at zero because merged spawns reach Init without having been counted as
            // pending.
            _pendingSpawnCount = Mathf.Max(0, _pendingSpawnCount - 1);
            CheckCameraValue();

            // A first-stage eater represents the whole pool, so its total becomes the floor of the
            // bar's maximum.
            if (bossID == _eaterStageOrder.First())
            {
                _calculatedMaxHealth = CalculateCurrentTotalHealth();
            }
        }

        bossEntity.OnLivingEntityInitialized += Init;
        return bossBase;
    }

    // 체력바
    private void OnClientHealthChanged(float health)
    {
        // Ignores the passed health and rebuilds the manager's bar from all live eaters.
        float totalHealth = CalculateCurrentTotalHealth();

        // The maximum never shrinks below the full pool, so the bar empties as eaters die; merged
        // spawns can push the total above it.
        _maxHealth = Mathf.Max(_calculatedMaxHealth, totalHealth);

        CurrentEntity.Stat.MaxHealth.RemoveStatModifierFromSource(this);
        CurrentEntity.Stat.MaxHealth.AddStatModifier(new StatModifierFix(this, _maxHealth, StatOrderType.AdditionalPost));

        // 스폰 예정인 보스가 있을 경우 체력 손실 방지를 위해 Max 사용
        CurrentEntity.SetHealthWithoutNotify(_pendingSpawnCount > 0 ? Mathf.Max(totalHealth, CurrentEntity.Health) : totalHealth);
    }

    private float CalculateCurrentTotalHealth()
    {
        float totalHealth = 0;
        foreach (var eater in _spawnedEaterBosses)
        {
            if (eater == null || eater.CurrentEntity == null) continue;

            string id = eater.CurrentEntity.Data.Id;
            if (_stageIdToIndex.TryGetValue(id, out int index))
            {
                // Each eater counts its own health, clamped at zero, plus its stage's descendant
                // health; a full stage-0 eater with 100 health and 280 descendant health adds 380.
                totalHealth += (Mathf.Max(0, eater.CurrentEntity.Health) + _cachedDescendantHealths[index]);
            }
        }
        return totalHealth;
    }
}
