/*
 * Server-side spawner that builds a SpawnData table from the Data.Spawner records at Awake, then
 * places pooled network objects on random free grid cells for day, night or underworld rounds.
 * SpawnAsync and UnderworldSpawnAsync walk the Item-type entries one after another, topping each
 * up against a min/max pair read from a per-day table. They then start one typed pass each for
 * Heal, Melee and Ranged, which draws a single weighted entry and fills a count shared across that
 * category. Spawn is the common sink: it bumps _spawnedObjects, locks a grid cell and hooks a
 * removal callback that decrements the count and frees the cell, so later passes only fill the
 * gap.
 */
using Cysharp.Threading.Tasks;
using Cysharp.Threading.Tasks.Linq;
using Mirror;
using UnityEngine;
using UnityEngine.AddressableAssets;
using System;
using System.Collections.Generic;
using ZLinq;

/// <summary>
/// 게임 내 아이템, 소모품 등을 생성하는 관리 스크립트
/// </summary>
[SingletonLifeTime(LifeTime.Scene)]
public class BaseItemSpawner : NetworkSingleton<BaseItemSpawner>
{
    /// <summary>
    /// Indexed in database order; an entry whose construction threw stays a default struct (null
    /// Id, IsEnabled false), and its index is never added to _spawnData or _spawnDataCache.
    /// </summary>
    [NonSerialized]
    public SpawnData[] SpawnDataArray = Array.Empty<SpawnData>();
    [SerializeField]
    protected GridSystem gridSystem;
    /// <summary>
    /// Indices into SpawnDataArray of entries built without error, in database order; the untyped
    /// passes iterate this rather than the array.
    /// </summary>
    private readonly List<int> _spawnData = new();
    /// <summary>
    /// Live count per spawner Id: incremented in Spawn and decremented by the removal handlers, so
    /// it reflects objects still in the world and decides how many more each pass adds.
    /// </summary>
    private readonly Dictionary<string, int> _spawnedObjects = new();
    /// <summary>
    /// Maps spawner Id to its SpawnDataArray index; GetSpawnData and the NoTrait redirect in Spawn
    /// index it directly, so an unknown Id throws KeyNotFoundException.
    /// </summary>
    private readonly Dictionary<string, int> _spawnDataCache = new();
    /// <summary>
    /// Key under which the per-day tables store the shared min/max for a typed category, because
    /// typed passes read one row per category rather than one per entry.
    /// </summary>
    private readonly Dictionary<Data.SpawnerType, string> _typedSymbolCache = new()
    {
        { Data.SpawnerType.Heal, "Spawner_EatBox_1" },
        { Data.SpawnerType.Melee, "Spawner_MeleeBox_0" },
        { Data.SpawnerType.Ranged, "Spawner_RangedBox_0" },
    };

    /// <summary>
    /// Ids allowed at most one live instance; once one exists, Spawn redirects further requests to
    /// the Id with "NoTrait" removed, e.g. Spawner_NoTraitMeleeBox_0 becomes Spawner_MeleeBox_0.
    /// </summary>
    private static readonly HashSet<string> _maxOneSpawnIds = new()
    {
        "Spawner_NoTraitRangedBox_0",
        "Spawner_NoTraitMeleeBox_0",
    };

    protected override void Awake()
    {
        base.Awake();

        var spawnerDatas = CyvaVan.Data.Database.GetAll<Data.Spawner>().ToList();
        SpawnDataArray = new SpawnData[spawnerDatas.Count];
        for (int i = 0; i < spawnerDatas.Count; i++)
        {
            // A record that throws while being read is logged and left out of both lookups instead
            // of aborting the remaining records.
            try
            {
                var spawner = spawnerDatas[i];
                var spawnData = new SpawnData
                {
                    IsEnabled = spawner.IsEnabled,
                    Id = spawner.Id,
                    Spawner = spawner,
                    CycleType = spawner.SpawnCycle,
                    Prefab = spawner.SpawnObject.Value,
                    Ratio = spawner.Ratio,
                    Type = spawner.Type,
                };
                SpawnDataArray[i] = spawnData;
                _spawnDataCache[spawner.Id] = i;
                _spawnData.Add(i);
            }
            catch (Exception e)
            {
                Debug.LogError(e);
            }
        }

        AdaptationManager.InitializeForGame();
    }

    /// <summary>
    /// Returns a reference into the array, so callers can change a spawner's fields such as
    /// IsEnabled in place and later passes see the change.
    /// </summary>
    public ref SpawnData GetSpawnData(string id)
    {
        return ref SpawnDataArray[_spawnDataCache[id]];
    }

    protected async UniTask SpawnAsync(DayCycleType cycleType)
    {
        // Skips the whole pass, typed spawns included, when the wave manager reports the day has
        // ended while the cycle still reads Day.
        if (NetworkSingleton<WaveManager>.IsExist && NetworkSingleton<WaveManager>.Instance.IsEndOfDay && NetworkSingleton<DayCycleManager>.Instance.DayCycleType == DayCycleType.Day)
        {
            return;
        }

        // Entries are handled one after another, each awaiting 0.1 s between spawns, so a pass
        // with many items spans several seconds.
        foreach (var index in _spawnData)
        {
            var data = SpawnDataArray[index];
            if (data.Type != Data.SpawnerType.Item) continue;

            if (!data.IsEnabled) continue;

            var prefab = data.Spawner.SpawnObject.Value;
            var currentCount = _spawnedObjects.GetValueOrDefault(data.Id, 0);

            // 데이터 정보 처리
            Vector2 ratio;
            int dayCount;
            if (cycleType == DayCycleType.Day)
            {
                // Tables are keyed by the 1-based day number as text, so DayCount 0 reads row "1";
                // Day uses SpawnerRatio and Night uses NightSpawnCount.
                dayCount = NetworkSingleton<DayCycleManager>.Instance.DayCount + 1;
                ratio = CyvaVan.Data.Database.Search<Data.SpawnerRatio>(dayCount.ToString()).Spawner[data.Id];
            }
            else
            {
                dayCount = NetworkSingleton<DayCycleManager>.Instance.DayCount + 1;
                ratio = CyvaVan.Data.Database.Search<Data.NightSpawnCount>(dayCount.ToString()).Spawner[data.Id];
            }

            float min = ratio.x;
            float max = ratio.y;

            // A max of zero or less turns this entry off for that day.
            if (max <= 0) continue;

            // Percent mode guarantees spawns up to min, then rolls each remaining slot below max
            // against the cycle's percent; e.g. currentCount 1, min 2, max 5, percent 40 gives one
            // certain spawn, then slots 2, 3 and 4 each spawn with a 40% chance.
            if (data.Spawner.IsSpawnByPercent)
            {
                for (int i = currentCount; i < min; i++)
                {
                    Spawn(data, prefab);
                    await UniTask.WaitForSeconds(.1f);
                }

                for (int i = (int)Mathf.Max(currentCount, min); i < (int)max; i++)
                {
                    float percent = cycleType == DayCycleType.Day ? data.Spawner.DaySpawnPercent : data.Spawner.NightSpawnPercent;
                    if (UnityEngine.Random.value * 100f >= percent)
                        continue;

                    Spawn(data, prefab);
                    await UniTask.WaitForSeconds(.1f);
                }
            }
            else
            {
                // The target count is one draw between min and max.
                float targetCount = UnityEngine.Random.Range(min, max);
                // The loop compares against the fractional draw, so min 1 and max 3 drawing 2.4
                // with currentCount 0 spawns three times (i = 0, 1, 2).
                for (int i = currentCount; i < targetCount; i++)
                {
                    Spawn(data, prefab);
                    await UniTask.WaitForSeconds(.1f);
                }
            }
        }

        // 타입 아이템 개별 스폰
        SpawnTypedItem(cycleType, Data.SpawnerType.Heal).Forget();
        // The three typed passes start without being awaited, so they run alongside each other
        // once the item loop has finished.
        SpawnTypedItem(cycleType, Data.SpawnerType.Melee).Forget();
        SpawnTypedItem(cycleType, Data.SpawnerType.Ranged).Forget();
    }
    /// <summary>
    /// Fills one category as a pool: the current count sums live objects across every enabled entry
    /// of that type, one weighted entry is drawn, and every spawn in this pass uses that entry
    /// against the category's shared min/max row.
    /// </summary>
    private async UniTask SpawnTypedItem(DayCycleType cycleType, Data.SpawnerType spawnerType)
    {
        var typedDatas = SpawnDataArray.Where(x => x.Type == spawnerType && x.IsEnabled).ToList();

        if (!NetworkSingleton<DayCycleManager>.IsExist)
        {
            return;
        }

        var currentCount = typedDatas.Sum(x => _spawnedObjects.GetValueOrDefault(x.Id, 0));
        var data = GetRandomTypedData(typedDatas);
        // A default struct means nothing was drawn, because there are no enabled entries or all
        // their ratios are zero.
        if (EqualityComparer<SpawnData>.Default.Equals(data, default)) return;

        var prefab = data.Spawner.SpawnObject.Value;

        // 데이터 정보 처리
        Vector2 ratio;
        int dayCount;
        if (cycleType == DayCycleType.Day)
        {
            dayCount = NetworkSingleton<DayCycleManager>.Instance.DayCount + 1;
            ratio = CyvaVan.Data.Database.Search<Data.SpawnerRatio>(dayCount.ToString()).Spawner[_typedSymbolCache[spawnerType]];
        }
        else
        {
            dayCount = NetworkSingleton<DayCycleManager>.Instance.DayCount + 1;
            ratio = CyvaVan.Data.Database.Search<Data.NightSpawnCount>(dayCount.ToString()).Spawner[_typedSymbolCache[spawnerType]];
        }

        float min = ratio.x;
        float max = ratio.y;

        if (max <= 0) return;

        if (data.Spawner.IsSpawnByPercent)
        {
            for (int i = currentCount; i < min; i++)
            {
                Spawn(data, prefab);
                await UniTask.WaitForSeconds(.1f);
            }

            for (int i = (int)Mathf.Max(currentCount, min); i < (int)max; i++)
            {
                float percent = cycleType == DayCycleType.Day ? data.Spawner.DaySpawnPercent : data.Spawner.NightSpawnPercent;
                if (UnityEngine.Random.value * 100f >= percent)
                    continue;

                Spawn(data, prefab);
                await UniTask.WaitForSeconds(.1f);
            }
        }
        else
        {
            // Here the upper bound is max + 1, so with min 0 and max 2 the target falls in the
            // range 0 to 3.
            float targetCount = UnityEngine.Random.Range(min, max + 1);
            for (int i = currentCount; i < targetCount; i++)
            {
                Spawn(data, prefab);
                await UniTask.WaitForSeconds(.1f);
            }
        }
    }

    /// <summary>
    /// Works like SpawnAsync but always reads row "-1" of SpawnerRatio and DaySpawnPercent, with no
    /// end-of-day check; min is always filled, and slots up to max are rolled only when
    /// IsSpawnByPercent is set, otherwise all are filled.
    /// </summary>
    protected async UniTask UnderworldSpawnAsync()
    {
        foreach (var index in _spawnData)
        {
            var data = SpawnDataArray[index];
            if (data.Type != Data.SpawnerType.Item) continue;

            if (!data.IsEnabled) continue;

            var prefab = data.Spawner.SpawnObject.Value;
            var currentCount = _spawnedObjects.GetValueOrDefault(data.Id, 0);

            // 데이터 정보 처리
            Vector2 ratio = CyvaVan.Data.Database.Search<Data.SpawnerRatio>("-1").Spawner[data.Id];

            float min = ratio.x;
            float max = ratio.y;

            for (int i = currentCount; i < min; i++)
            {
                Spawn(data, prefab);
                await UniTask.WaitForSeconds(.1f);
            }

            for (int i = (int)Mathf.Max(currentCount, min); i < (int)max; i++)
            {
                if (data.Spawner.IsSpawnByPercent && UnityEngine.Random.value * 100f >= data.Spawner.DaySpawnPercent)
                    continue;

                Spawn(data, prefab);
                await UniTask.WaitForSeconds(.1f);
            }
        }

        // 타입 아이템 개별 스폰
        UnderworldSpawnTypedItem(Data.SpawnerType.Heal).Forget();
        UnderworldSpawnTypedItem(Data.SpawnerType.Melee).Forget();
        UnderworldSpawnTypedItem(Data.SpawnerType.Ranged).Forget();
    }

    /// <summary>
    /// Underworld counterpart of SpawnTypedItem, reading row "-1" with the category key from
    /// _typedSymbolCache and not checking for a DayCycleManager.
    /// </summary>
    private async UniTask UnderworldSpawnTypedItem(Data.SpawnerType spawnerType)
    {
        var typedDatas = SpawnDataArray.Where(x => x.Type == spawnerType && x.IsEnabled).ToList();

        var currentCount = typedDatas.Sum(x => _spawnedObjects.GetValueOrDefault(x.Id, 0));
        var data = GetRandomTypedData(typedDatas);
        if (EqualityComparer<SpawnData>.Default.Equals(data, default)) return;

        var prefab = data.Spawner.SpawnObject.Value;

        // 데이터 정보 처리
        Vector2 ratio;
        ratio = CyvaVan.Data.Database.Search<Data.SpawnerRatio>("-1").Spawner[_typedSymbolCache[spawnerType]];

        float min = ratio.x;
        float max = ratio.y;

        for (int i = currentCount; i < min; i++)
        {
            Spawn(data, prefab);
            await UniTask.WaitForSeconds(.1f);
        }

        for (int i = (int)Mathf.Max(currentCount, min); i < (int)max; i++)
        {
            if (data.Spawner.IsSpawnByPercent && UnityEngine.Random.value * 100f >= data.Spawner.DaySpawnPercent)
                continue;

            Spawn(data, prefab);
            await UniTask.WaitForSeconds(.1f);
        }
    }

    /// <summary>
    /// Roulette-wheel pick weighted by Ratio: with ratios 1 and 3 (total 4), a draw below 1 returns
    /// the first entry and a draw from 1 to 4 the second; an empty list or zero total returns
    /// default.
    /// </summary>
    public SpawnData GetRandomTypedData(List<SpawnData> spawnDataList)
    {
        var ratios = new Dictionary<SpawnData, float>();
        foreach (var data in spawnDataList)
        {
            ratios[data] = data.Ratio;
        }

        float total = ratios.Values.Sum();
        if (total == 0) return default;

        float random = UnityEngine.Random.Range(0f, total);
        foreach (var pair in ratios)
        {
            if (random < pair.Value) return pair.Key;
            random -= pair.Value;
        }

        return default;
    }

    /// <summary>
    /// 주어진 데이터에 따라 오브젝트를 생성합니다.
    /// </summary>
    [ServerCallback]
    public void Spawn(SpawnData data, GameObject prefab)
    {
        if (!NetworkServer.active) return;
        // The redirect happens before counting, so the extra spawn is counted under the redirected
        // Id and the NoTrait Id stays at one.
        if (_maxOneSpawnIds.Contains(data.Id) && _spawnedObjects.GetValueOrDefault(data.Id) >= 1)
        {
            data = SpawnDataArray[_spawnDataCache[data.Id.Replace("NoTrait", "")]];
            prefab = data.Spawner.SpawnObject.Value;
        }

        if (gridSystem == null)
        {
            Debug.LogWarning("GridSystem is not set in BaseItemSpawner.");
            return;
        }

        // Incremented here and decremented by whichever removal hook below matches the spawned
        // object.
        _spawnedObjects[data.Id] = _spawnedObjects.TryGetValue(data.Id, out int currentCount) ? currentCount + 1 : 1;

        // The chosen cell is locked so later spawns pick other cells until a removal handler marks
        // it Available again.
        var grid = gridSystem.GetRandomAvailableGrid();
        gridSystem.SetGridState(grid, GridSystem.GridState.Locked);
        var spawnPosition = grid.GetRandomPosition();

        if (!prefab)
        {
            Debug.LogWarning("Prefab for " + data.Id + " is not assigned.");
            return;
        }

        var spawnedObject = NetworkPoolManager.Get(prefab, spawnPosition, Quaternion.identity);
        // An effect path that is empty or the literal "None" means no effect; otherwise every
        // client loads and plays it at the spawn position.
        if (!string.IsNullOrEmpty(data.Spawner.SpawnEffect.Path) && data.Spawner.SpawnEffect.Path != "None")
        {
            RpcSpawnItemEffect(data.Spawner.SpawnEffect.Path, spawnPosition);
        }

        // Exactly one hook is attached, to the first of these components found in this order.
        if (spawnedObject.TryGetComponent(out IUnavailable unavailable))
        {
            void Handler() { _spawnedObjects[data.Id]--; gridSystem.SetGridState(grid, GridSystem.GridState.Available); }
            unavailable.RegisterUnavailableCallback(Handler);
        }
        else if (spawnedObject.TryGetComponent(out Item item))
        {
            // Each of these handlers unsubscribes itself, so a pooled object that is reused later
            // does not decrement this count a second time.
            item.OnRemoveEvent += Handler;
            void Handler(object sender, ItemEventArgs args)
            {
                _spawnedObjects[data.Id]--;
                gridSystem.SetGridState(grid, GridSystem.GridState.Available);
                item.OnRemoveEvent -= Handler;
            }
        }
        else if (spawnedObject.TryGetComponent(out LivingEntity entity))
        {
            entity.OnServerDeadEvent += Handler;
            void Handler(AttackEvent attackEvent)
            {
                _spawnedObjects[data.Id]--;
                gridSystem.SetGridState(grid, GridSystem.GridState.Available);
                entity.OnServerDeadEvent -= Handler;
            }
        }
        else if (spawnedObject.TryGetComponent(out StructureEntity structureEntity))
        {
            structureEntity.OnServerDestroyed += Handler;
            void Handler(AttackEvent attackEvent)
            {
                _spawnedObjects[data.Id]--;
                gridSystem.SetGridState(grid, GridSystem.GridState.Available);
                structureEntity.OnServerDestroyed -= Handler;
            }
        }
    }

    /// <summary>
    /// 클라이언트 전용: 아이템 스폰 시 이펙트를 재생합니다.
    /// </summary>
    [ClientRpc]
    private void RpcSpawnItemEffect(string effectPath, Vector2 position)
    {
        // Blocks the client until the addressable finishes loading; a null result skips the
        // effect.
        var effect = Addressables.LoadAssetAsync<GameObject>(effectPath).WaitForCompletion();
        if (!effect)
        {
            return;
        }

        NetworkSingleton<EffectManager>.Instance.CreateEffect(effect, position);
    }

    /// <summary>
    /// Value type, so the copies taken from SpawnDataArray in the spawn loops do not write back;
    /// use GetSpawnData for in-place edits.
    /// </summary>
    public struct SpawnData
    {
        public bool IsEnabled;
        public string Id;
        public DayCycleType CycleType;
        public Data.Spawner Spawner;
        public GameObject Prefab;
        public Data.SpawnerType Type;
        public float Ratio;
    }
}
