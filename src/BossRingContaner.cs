/*
 * Chooses which boss ring exists for the current day and keeps it while the day stays inside its
 * range. Each BossRingData pairs a ring prefab with pillar wave counts whose first and last
 * entries bound the days it serves. After the local player initializes, the container handles the
 * current day and then every day start; on the server it either applies pillars on the current
 * ring or releases it and spawns the first matching ring from _bossRingDatas. A map change
 * releases the current ring.
 */
using System;
using System.Collections.Generic;
using Mirror;
using UnityEngine;

[Serializable]
public class BossRingData
{
    public BossRing BossRingPrefab;
    /// <summary>
    /// One day count per pillar; BossRing.ApplyPillar walks it in order, and the container reads
    /// its first and last entries as the range of days served.
    /// </summary>
    public List<int> PillarWaveCounts = new List<int>(4);
}

[SingletonLifeTime(LifeTime.Scene)]
public class BossRingContaner : MonoSingleton<BossRingContaner>
{
    [SerializeField] private List<BossRingData> _bossRingDatas = new(4);
    /// <summary>
    /// Last day handled; a repeated call for the same day returns early, so the initial call and
    /// the event cannot both act on one day.
    /// </summary>
    private int _lastDayValue = -1;

    public event Action<BossRing> OnBossRingCreated;
    private BossRing _currentBossRing;
    public BossRing CurrentBossRing => _currentBossRing;

    protected override void Awake()
    {
        base.Awake();
        PlayerManager.OnLocalPlayerInitialized += OnLocalPlayerInitialized;
    }

    protected override void OnDestroy()
    {
        base.OnDestroy();
        PlayerManager.OnLocalPlayerInitialized -= OnLocalPlayerInitialized;
    }

    private void OnLocalPlayerInitialized()
    {
        // The current day is handled immediately, later days through the OnDayStart event.
        OnDayStart((NetworkSingleton<DayCycleManager>.Instance.DayCount));
        NetworkSingleton<DayCycleManager>.Instance.OnDayStart += OnDayStart;
        MonoSingleton<MapManager>.Instance.OnMapChanged += OnMapChanged;
    }


    private void OnDayStart(int dayValue)
    {
        if (!NetworkServer.active)
            return;

        if (_lastDayValue == dayValue)
            return;

        _lastDayValue = dayValue;

        // The wave lookup uses DayCycleManager's DayCount rather than dayValue; an "EndOfStage"
        // wave creates or changes no ring.
        if (NetworkSingleton<WaveManager>.Instance.GetWaveInfo(NetworkSingleton<DayCycleManager>.Instance.DayCount)
                .Name == "EndOfStage")
        {
            return;
        }


        if (NetworkSingleton<DayCycleManager>.Instance.DayCycleType == DayCycleType.Night)
        {
            return;
        }

        //START DAY 인데 CutScene에서 DayCount을 증가시키려 할 때 대비
        if (dayValue == -1)
        {
            return;
        }

        //기둥을 바꿀 수 있는 경우 
        if (_currentBossRing != null)
        {
            var pillarWaveCounts = _currentBossRing.bossRingData.PillarWaveCounts;
            // The current ring stays while the day is at most its last wave count.
            bool canApply = pillarWaveCounts[pillarWaveCounts.Count - 1] >= dayValue;
            if (canApply)
            {
                _currentBossRing.ApplyPillar();
                return;
            }
            else
            {
                // The ring has outlived its range; it is released and the field is cleared until
                // a matching entry is found below.
                NetworkPoolManager.Release(_currentBossRing);
                _currentBossRing = null;
            }
        }



        foreach (var bossRingData in _bossRingDatas)
        {
            var pillarCounts = bossRingData.PillarWaveCounts;
            // The first entry whose range covers the day wins: last count >= day and day + 1 >=
            // first count. Example: with [1, 3, 5, 7] and [8, 10, 12, 14], day 8 fails the first
            // (7 < 8) and matches the second (14 >= 8, 9 >= 8).
            if (pillarCounts[pillarCounts.Count - 1] >= dayValue && (dayValue + 1) >= bossRingData.PillarWaveCounts[0])
            {
                if (bossRingData.BossRingPrefab == null)
                    continue;

                // OnBossRingCreated fires before SetBossRingData, so its handlers see the ring
                // without data; ApplyPillar needs the data and runs last.
                _currentBossRing = NetworkPoolManager.Get(bossRingData.BossRingPrefab, Vector3.zero, Quaternion.identity);
                OnBossRingCreated?.Invoke(_currentBossRing);
                _currentBossRing.SetBossRingData(bossRingData);
                _currentBossRing.ApplyPillar();
                return;
            }
        }
    }

    /// <summary>
    /// Lets a ring register itself; null is ignored so an existing ring is never cleared this way.
    /// </summary>
    public void ClientSetBossRing(BossRing bossRing)
    {
        if (bossRing == null)
            return;

        _currentBossRing = bossRing;
    }

    private void OnMapChanged(MapContainer.MapEnum map)
    {
        if (_currentBossRing != null)
        {
            NetworkPoolManager.Release(_currentBossRing);
            _currentBossRing = null;
        }
    }
}
