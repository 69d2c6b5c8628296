/*
 * Drives each in-game day by playing that day's timeline on the PlayableDirector and publishing a
 * WaveInfo built from the timeline's DayTrack name and spawn clips. Once the local player is
 * initialized, it hooks DayCycleManager: day start swaps in and plays the new timeline, and
 * play-state changes pause or resume it. Day end either reports the last wave, or plays the
 * end-of-wave timeline after a boss day (the server then pauses the cycle and spawns doors), or on
 * the server drops the cancellation source. It also serves as the ISpawner that takes networked
 * objects from the pool.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using _02.Scripts.Entity;
using _02.Scripts.Entity.Item;
using Cysharp.Threading.Tasks;
using Data.Underworld;
using Data.Items;
using Data.Waves;
using DataUtility;
using DG.Tweening;
using CyvaVan;
using CyvaVan.Data;
using Mirror;
using R3;
using Tutorials;
using UnityEngine;
using UnityEngine.Playables;
using UnityEngine.Timeline;
using Wave;
using Wave.Day;
using Wave.Spawn;
using Wave.SpawnPosition;
using ZLinq;
using Debug = UnityEngine.Debug;

/// <summary>
///     웨이브 매니저
/// </summary>
[SingletonLifeTime(LifeTime.Scene)]
public class WaveManager : NetworkSingleton<WaveManager>, ISpawner
{
    [SerializeField] private TimelineAsset endOfWave;
    /// <summary>
    /// Indexed by day count; its length is the number of days and bounds every lookup into
    /// _waveInfos.
    /// </summary>
    [SerializeField] private TimelineAsset[] waveData;
    [SerializeField] private GridSpawnZoneComponent gridSpawnZone;
    public readonly ReactiveCommand<WaveInfo> OnWaveInfoChanged = new ReactiveCommand<WaveInfo>();

    private CancellationTokenSource _cancellationTokenSource;

    private WaveInfo[] _waveInfos = Array.Empty<WaveInfo>();
    private DayCycleManager _dayCycleManager;
    private readonly List<StageDoorItemEvent> _doorItemEvents = new List<StageDoorItemEvent>();
    public List<StageDoorItemEvent> DoorItemEvents => _doorItemEvents;

    /// <summary>
    /// Returns default while no DayCycleManager exists; otherwise it indexes by the current day, so
    /// a DayCount at or past waveData.Length throws.
    /// </summary>
    public WaveInfo CurrentWaveInfo
    {
        get
        {
            if (DayCycleManager.IsExist == false)
            {
                return default;
            }

            return _waveInfos[DayCycleManager.Instance.DayCount];
        }
        set
        {
            if (DayCycleManager.IsExist == false)
            {
                return;
            }

            _waveInfos[DayCycleManager.Instance.DayCount] = value;
        }
    }

    /// <summary>
    /// Days whose end-of-day timeline has already played, so a boss day shows it only once.
    /// </summary>
    private readonly HashSet<int> _visitedEndOfDay = new HashSet<int>();

    public event Action OnLastWaveEnded;

    public event Action OnWaveStart;
    public PlayableDirector PlayableDirector { get; private set; }
    public bool IsPlaying => PlayableDirector.state == UnityEngine.Playables.PlayState.Playing;
    public bool IsEndOfDay => PlayableDirector.playableAsset == endOfWave;
    /// <summary>
    /// Goes through GetWaveInfo, so on the last day it throws ArgumentOutOfRangeException.
    /// </summary>
    public WaveInfo NextWaveInfo => GetWaveInfo(DayCycleManager.Instance.DayCount + 1);

    protected override void Awake()
    {
        base.Awake();
        PlayableDirector = gameObject.GetComponent<PlayableDirector>();
        InitializeWaveInfos();
    }

    private void Start()
    {
        // Day events are hooked only once the local player exists; InitializeEvents then also
        // starts the current day's wave at once.
        PlayerManager.OnLocalPlayerInitialized += InitializeEvents;
    }

    protected override void OnDestroy()
    {
        base.OnDestroy();
        PlayerManager.OnLocalPlayerInitialized -= InitializeEvents;
        // Null when InitializeEvents never ran, in which case nothing was subscribed.
        if (_dayCycleManager != null)
        {
            _dayCycleManager.OnDayStart -= StartWaveOfDay;
            _dayCycleManager.OnDayEnd -= OnDayEnd;
            _dayCycleManager.OnPlayStateChange -= OnPlayStateChange;
        }

        _cancellationTokenSource?.Cancel();
    }

    public void SetPlayableTime(float time)
    {
        PlayableDirector.time = time;
        // Evaluate applies the new time right away, even while the director is paused.
        PlayableDirector.Evaluate();
    }

    private void InitializeWaveInfos()
    {
        // The fresh array makes the cache check in GetWaveInfo miss for each day, so every entry
        // is computed here.
        _waveInfos = new WaveInfo[waveData.Length];
        for (int i = 0; i < waveData.Length; i++)
        {
            _waveInfos[i] = GetWaveInfo(i);
        }
    }

    private void InitializeEvents()
    {
        _dayCycleManager = DayCycleManager.Instance;
        _dayCycleManager.OnDayStart += StartWaveOfDay;
        _dayCycleManager.OnDayEnd += OnDayEnd;
        _dayCycleManager.OnPlayStateChange += OnPlayStateChange;
        StartWaveOfDay(_dayCycleManager.DayCount);
    }

    private void OnPlayStateChange(PlayState state)
    {
        switch (state)
        {
            case PlayState.Play:
                PlayableDirector.Play();
                break;
            case PlayState.Pause:
                PlayableDirector.Pause();
                break;
            default:
                // Only Play and Pause are handled; any other state throws.
                throw new ArgumentOutOfRangeException(nameof(state), state, null);
        }
    }

    private void StartWaveOfDay(int dayCount)
    {
        // The previous source is cancelled and disposed before a new one linked to
        // destroyCancellationToken replaces it, so destroying this object also cancels it.
        _cancellationTokenSource?.Cancel();
        _cancellationTokenSource?.Dispose();
        _cancellationTokenSource =
            CancellationTokenSource.CreateLinkedTokenSource(destroyCancellationToken);
        // OnWaveStart fires before the timeline is switched; OnWaveInfoChanged fires afterwards,
        // just before Play.
        OnWaveStart?.Invoke();
        var day = _dayCycleManager.DayCount;
        var waveTimeline = waveData[day];
        CurrentWaveInfo = _waveInfos[day];
        PlayableDirector.playableAsset = waveTimeline;
        OnWaveInfoChanged.Execute(CurrentWaveInfo);
        PlayableDirector.Play();
    }

    public void AddDoor(StageDoorItemEvent doorItemEvent)
    {
        if (_doorItemEvents.Contains(doorItemEvent))
        {
            return;
        }

        _doorItemEvents.Add(doorItemEvent);
    }

    private void SpawnDoor()
    {
        // The preset is drawn by weight from the current wave's name. The list is cleared first,
        // so doors added through AddDoor before this call are dropped.
        var doorInfo =
            Database.Search<DoorPresets>(GetDoorPreset(GetWaveInfo(DayCycleManager.Instance.DayCount).Name));
        _doorItemEvents.Clear();
        // DoorPositions is read with the same index as DoorIds, so it must be at least as long.
        // Null ids are skipped, and spawned items without a StageDoorItemEvent are not listed.
        for (int i = 0; i < doorInfo.DoorIds.Length; i++)
        {
            if (doorInfo.DoorIds[i] == null)
            {
                continue;
            }

            var result = doorInfo.DoorIds[i]
                .Search<Data.Items.Item>()
                .Spawn(doorInfo.DoorPositions[i], Quaternion.identity)
                .GetComponent<StageDoorItemEvent>();
            if (result != null)
            {
                _doorItemEvents.Add(result);
            }
        }

        if (_doorItemEvents.Count == 0)
        {
            return;
        }

        // The integer overload excludes the maximum, so with 3 doors the index is 0, 1 or 2.
        int index = UnityEngine.Random.Range(0, _doorItemEvents.Count);
        for (int i = 0; i < _doorItemEvents.Count; i++)
        {
            if (_doorItemEvents[i] == null)
            {
                continue;
            }

            if (i == index)
            {
                // Only the chosen door plays its timer when unlocked and reports its chain spawn
                // back to OnSpawnChain.
                _doorItemEvents[i].PlayTimerOnUnlock = true;
                _doorItemEvents[i].OnSpawnChain += OnSpawnChain;
            }
            else
            {
                _doorItemEvents[i].PlayTimerOnUnlock = false;
            }
        }
    }

    private void OnSpawnChain(StageDoorItemEvent stageDoorItemEvent)
    {
        // Unsubscribes first so the handler runs once per subscription, then locks every other
        // listed door.
        stageDoorItemEvent.OnSpawnChain -= OnSpawnChain;
        foreach (var doorItemEvent in _doorItemEvents)
        {
            if (doorItemEvent == stageDoorItemEvent)
            {
                continue;
            }

            doorItemEvent.LockDoor(true);
        }
    }


    public void RemoveDoor(StageDoorItemEvent doorItemEvent)
    {
        _doorItemEvents.Remove(doorItemEvent);
    }

    /// <summary>
    /// Makes a weighted pick over Percents in key order. For example, weights A 30, B 0 and C 70
    /// give a total of 100; a roll of 45 passes A (30), skips B and stops at C (100). The float
    /// Random.Range can return the total itself, which the last positive weight still matches
    /// through &lt;=. When every weight is zero or below, nothing matches and the fixed treasure
    /// preset id is returned.
    /// </summary>
    private static string GetDoorPreset(string waveId)
    {
        var info = Database.Search<DoorPercent>(waveId);
        float totalPercent = info.Percents.Values.Sum();
        float random = UnityEngine.Random.Range(0.0f, totalPercent);
        float current = 0;
        // ReSharper disable once ForCanBeConvertedToForeach
        for (int i = 0; i < info.Percents.Count; i++)
        {
            var key = System.Linq.Enumerable.ElementAt(info.Percents.Keys, i);
            if (info.Percents[key] <= 0)
            {
                continue;
            }

            current += info.Percents[key];
            if (random <= current)
            {
                return key;
            }
        }

        return "DoorPresets_Treasure";
    }

    private bool IsVisitedEndOfDay(int dayCount)
    {
        return _visitedEndOfDay.Contains(dayCount);
    }

    /// <param name="dayCount">day_n</param>
    /// <exception cref="ArgumentOutOfRangeException"></exception>
    public WaveInfo GetWaveInfo(int dayCount)
    {
        if (waveData.Length <= dayCount)
        {
            throw new ArgumentOutOfRangeException($"WaveData is not exist {dayCount}");
        }

        // Check if WaveInfo is already calculated
        if (_waveInfos[dayCount].TotalCount != 0)
        {
            return _waveInfos[dayCount];
        }

        var timeLineAsset = waveData[dayCount];
        if (timeLineAsset == null)
        {
            Debug.LogWarning($"WaveData {dayCount} is not exist");
            return default;
        }

        // GetWaveName throws when the timeline has no DayTrack; the catch logs it and returns
        // default instead of passing the exception on.
        try
        {
            WaveInfo waveInfo = new WaveInfo();
            waveInfo.Name = GetWaveName(timeLineAsset);
            // The same wave entry is looked up twice; without one, Type falls back to Normal and
            // Data to null.
            waveInfo.Type =
                Database.TrySearch(GetWaveName(timeLineAsset), out Data.Waves.Wave wave)
                    ? wave.Type
                    : WaveType.Normal;
            waveInfo.Data =
                Database.TrySearch(GetWaveName(timeLineAsset), out Data.Waves.Wave wave2)
                    ? wave2
                    : null;
            waveInfo.TotalCount = GetTotalCount(timeLineAsset);
            // TotalCount uses SummonType.All, while TotalManagerTypeCount passes
            // SummonType.Manager to the flag check.
            waveInfo.TotalManagerTypeCount = GetTotalCount(timeLineAsset, SummonType.Manager);
            waveInfo.AdditionalRewordItems = new List<RewordItem>();
            return waveInfo;
        }
        catch (Exception e)
        {
            Debug.LogException(e);
            Debug.LogError($"WaveData {dayCount} is not exist");
            return default;
        }
    }

    /// <summary>
    /// 웨이브 이름을 가져온다
    /// </summary>
    /// <param name="timeLineAsset"></param>
    /// <returns></returns>
    private static string GetWaveName(TimelineAsset timeLineAsset)
    {
        // Returns the waveId of the first DayTrack among the outputs, skipping outputs that are
        // not tracks.
        foreach (var output in timeLineAsset.outputs)
        {
            if (output.sourceObject is not TrackAsset trackAsset)
            {
                continue;
            }

            if (trackAsset is DayTrack dayTrack)
            {
                return dayTrack.waveId;
            }
        }

        throw new ArgumentException(timeLineAsset.name + " is not contain DayTrack");
    }

    /// <summary>
    ///     전체 몬스터 수를 구한다
    /// </summary>
    /// <param name="timeLineAsset"></param>
    /// <param name="summonType"></param>
    /// <returns></returns>
    private static int GetTotalCount(IPlayableAsset timeLineAsset, SummonType summonType = SummonType.All)
    {
        int totalCount = 0;
        foreach (var output in timeLineAsset.outputs)
        {
            if (output.sourceObject is not TrackAsset trackAsset)
            {
                continue;
            }

            foreach (var timelineClip in trackAsset.GetClips())
            {
                if (timelineClip.asset is not SpawnPlayableAsset clip)
                {
                    continue;
                }

                totalCount = CountAllComponents(summonType, clip, totalCount);
            }
        }

        return totalCount;
    }

    /// <summary>
    /// Adds the clip's count times the number of NetworkIdentity components in its first prefab's
    /// hierarchy, root included. For example, count 5 with identities on the root and two children
    /// adds 15. The total comes back unchanged when summonType.HasFlagNonAlloc rejects the clip's
    /// summon type, the prefab list is empty, its first entry is null, or it has no
    /// NetworkIdentity.
    /// </summary>
    private static int CountAllComponents(SummonType summonType, SpawnPlayableAsset asset, int totalCount)
    {
        if (asset != null)
        {
            if (summonType.HasFlagNonAlloc(asset.data.summonType) == false)
            {
                return totalCount;
            }

            int count = asset.data.count;

            if (asset.data.prefabs.Length == 0)
            {
                Debug.LogWarning(asset.name + " is not contain Prefab");
                return totalCount;
            }

            if (asset.data.prefabs[0] == null)
            {
                Debug.LogError(asset.name + " is not contain Prefab");
                return totalCount;
            }

            var networkIdentities = asset.data.prefabs[0].GetComponentsInChildren<NetworkIdentity>();
            if (networkIdentities.Length == 0)
            {
                Debug.LogWarning(asset.data.prefabs[0].name + " is not contain NetworkIdentity");
                return totalCount;
            }

            count *= networkIdentities.Length;

            totalCount += count;
        }

        return totalCount;
    }

    public GameObject SpawnObject(SpawnData data, Vector3 position)
    {
        // Works only on an active server; elsewhere it returns null.
        if (NetworkServer.active == false)
        {
            return null;
        }

        if (float.IsInfinity(position.x) || float.IsInfinity(position.y) || float.IsNaN(position.x) ||
            float.IsNaN(position.y))
        {
            Debug.LogError("Invalid spawn position");
            return null;
        }

        // Spawned objects are placed at z = -2 regardless of the z passed in.
        position.z = -2;
        // Prefabs without a NetworkIdentity on their root are not spawned.
        if (!data.Prefab.GetComponent<NetworkIdentity>())
        {
            return null;
        }

        return SpawnNetworkObject(data, position);
    }

    private GameObject SpawnNetworkObject(SpawnData data, Vector3 position)
    {
        // The object comes from the network pool, and the ping and summon types from data are
        // applied before it is returned.
        GameObject spawnObject = NetworkPoolManager.Get(data.Prefab, position, Quaternion.identity);

        if (spawnObject.TryGetComponent(out IPingable pingable))
        {
            pingable.PingType = data.PingType;
        }

        if (spawnObject.TryGetComponent(out ISummonable summonable))
        {
            summonable.SummonType = data.SummonType;
        }
        RpcPlaySpawnSound(position, data.Sound);
        // Not awaited: the target handler runs later, once the object reports isClient, while the
        // spawn call returns at once.
        WaitUntilAsync(spawnObject, data).Forget();

        return spawnObject;
    }

    [ClientRpc]
    private void RpcPlaySpawnSound(Vector3 spawnPos, SoundEnum soundEnum)
    {
        MonoSingleton<SoundManager>.Instance.PlaySound(new SoundData()
        {
            Volume = 1.0f,
            MinDistance = 1f,
            MaxDistance = 40f,
            Position = spawnPos,
            SoundEnum = soundEnum,
        });
    }

    /// <summary>
    ///     클라이언트가 nob를 동기화 완료할 때 까지 대기
    /// </summary>
    private async UniTask WaitUntilAsync(GameObject spawnObject, SpawnData data)
    {
        var networkIdentity = spawnObject.GetComponent<NetworkIdentity>();
        // Polls once per frame until the identity reports isClient, then hands the object to the
        // data's handler if one is set.
        await UniTask.WaitUntil(() => networkIdentity.isClient);
        data.TargetHandler?.Handle(spawnObject, data);
    }

    /// <summary>
    ///     몬스터 스폰
    /// </summary>
    /// <param name="monsterType"></param>
    /// <param name="spawnPos"></param>
    /// <param name="summonType"></param>
    /// <param name="pingType"></param>
    /// <returns></returns>
    /// <exception cref="ArgumentException"></exception>
    [Server]
    public static Entity SpawnMonster(string monsterType, Vector3 spawnPos, SummonType summonType = SummonType.UnKnown,
        PingType pingType = PingType.None)
    {
        // Outside the active scene named GameMerge this logs an error and returns null; inside it,
        // an empty or null type throws.
        var scene = UnityEngine.SceneManagement.SceneManager.GetActiveScene();
        if (scene.name != "GameMerge")
        {
            Debug.LogError("SpawnMonster can only be called in GameMerge scene");
            return null;
        }

        if (string.IsNullOrEmpty(monsterType))
        {
            throw new ArgumentException("MonsterType is Empty");
        }

        var entity = monsterType
            .Search<Data.Entity>()
            .Spawn(spawnPos, Quaternion.identity);

        if (entity.TryGetComponent(out IPingable pingable))
        {
            pingable.PingType = pingType;
        }

        if (entity.TryGetComponent(out ISummonable summonable))
        {
            summonable.SummonType = summonType;
        }

        return entity;
    }

    private void OnDayEnd(int endDayValue)
    {
        // 마지막 날 이면
        if (waveData.Length <= _dayCycleManager.DayCount + 1)
        {
            OnLastWaveEnded?.Invoke();
            return;
        }

        // The first time a boss day ends, endOfWave plays on every peer. The server also pauses
        // the day cycle and spawns the doors, and the cancellation source is kept.
        if (GetWaveInfo(endDayValue).IsBossWave && IsVisitedEndOfDay(endDayValue) == false)
        {
            PlayableDirector.playableAsset = endOfWave;
            PlayableDirector.Play();
            _visitedEndOfDay.Add(endDayValue);
            if (NetworkServer.active)
            {
                _dayCycleManager.IsPaused = true;
                SpawnDoor();
            }

            return;
        }

        // Otherwise clients stop here, and the server cancels, disposes and clears the source, so
        // the next StartWaveOfDay creates a fresh one.
        if (NetworkServer.active == false)
        {
            return;
        }

        _cancellationTokenSource?.Cancel();
        _cancellationTokenSource?.Dispose();
        _cancellationTokenSource = null;
    }

    public Vector2 GetGridSpawnPosition(int position)
    {
        return gridSpawnZone.GetSpawnPosition(position);
    }

    public void SetDay(float duration)
    {
        // _dayCycleManager is set in InitializeEvents, so these calls need the local player to
        // have been initialized.
        _dayCycleManager.SetDay(duration);
    }

    public void SetNight(float duration)
    {
        _dayCycleManager.SetNight(duration);
    }
}
