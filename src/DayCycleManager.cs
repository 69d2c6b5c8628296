/*
 * Runs a day/night clock over a ring of ten alternating day and night slots, tinting the global
 * light from each slot's gradient and curve as a per-frame timer advances. Each peer advances its
 * own timer in Update, and the server resends its value every five seconds of cycle time. When a
 * night runs out and no wave is active, the server broadcasts RpcChangeState, and every receiving
 * instance runs ChangeState: it fades the light, moves to the next slot and raises the status and
 * day events. SkipCycle and SetWave are the other server entry points. IsChangingState is set for
 * the whole transition and freezes Update while it is set.
 */
using System;
using Cysharp.Threading.Tasks;
using DG.Tweening;
using InGameEvent.UnderworldEvent;
using ZLinq;
using Mirror;
using R3;
using UnityEngine;
using Time = UnityEngine.Time;

[SingletonLifeTimeAttribute(LifeTime.Scene)]
public class DayCycleManager : NetworkSingleton<DayCycleManager>
{
    [field: SerializeField]
    public DayCycleType DayCycleType { get; private set; }
    [SerializeField]
    private DayCycle[] dayCycles = new DayCycle[]
    {
        new DayCycle(DayCycleType.Day), new DayCycle(DayCycleType.Night),
    };
    [SerializeField]
    private LightController globalLight;
    [SerializeField]
    private float changeDuration = 1.0f;
    /// <summary>
    /// Slot i holds the Day config for even i and the Night config for odd i, so slot 0 is Day.
    /// SetDay and SetNight rebuild it after changing a duration.
    /// </summary>
    private readonly DayCycle[] _wholeDayCycles = new DayCycle[CycleCount];
    /// <summary>
    /// Ten is even, so the alternation still holds when the index wraps: slot 9 (Night) is followed
    /// by slot 0 (Day).
    /// </summary>
    private const int CycleCount = 10;
    private int _cycleIndex;
    public bool IsChangingState { get; private set; }
    [SyncVar(hook = nameof(OnPauseStateChanged))]
    private bool _isPaused;
    // The setter Mirror's weaver makes for a [SyncVar]: set the field, run the hook on a change.
    public bool Network_isPaused
    {
        get => _isPaused;
        set { if (_isPaused == value) return; var old = _isPaused; _isPaused = value; OnPauseStateChanged(old, value); }
    }
    /// <summary>
    /// Rests at 1 and is tweened to 0 over changeDuration during a transition; the normalized-time
    /// properties report it in the meantime.
    /// </summary>
    private float _changeStateTimer = 1f;
    private float _prevSyncTimer;
    private float _timer;
    /// <summary>
    /// Counts from the start of the day, so night time adds the full day length. With a 60 s day
    /// and the night timer at 20 s, this gives 80 s.
    /// </summary>
    public TimeSpan ElapsedDayTime
    {
        get
        {
            return DayCycleType switch
            {
                DayCycleType.Day => TimeSpan.FromSeconds(_timer),
                DayCycleType.Night => TimeSpan.FromSeconds(_timer + GetDayCycleByType(DayCycleType.Day).Duration),
                _ => throw new InvalidOperationException("Day Cycle Type is invalid."),
            };
        }
    }
    /// <summary>
    /// Holds this start value until the first unpaused Update that is not in a transition.
    /// </summary>
    public TimeSpan RemainingTime { get; private set; } = TimeSpan.FromSeconds(30f);
    public float ChangeDuration => changeDuration;
    public bool IsPaused { get { return _isPaused; } set { Network_isPaused = value; } }

    public int DayCount { get; private set; }
    private readonly ReactiveProperty<int> _dayCountReactive = new(0);
    public ReadOnlyReactiveProperty<int> DayCountReactive => _dayCountReactive;
    /// <summary>
    /// _cycleIndex only grows; the modulo folds it onto the ring. For example, 13 gives slot 3
    /// (Night), and NextCycle gives slot 4 (Day).
    /// </summary>
    private int CurrentCycle => _cycleIndex % CycleCount;

    private int NextCycle => (_cycleIndex + 1) % CycleCount;
    public float DailyTime =>
        GetDayCycleByType(DayCycleType.Day).Duration
        + GetDayCycleByType(DayCycleType.Night).Duration;
    public float DayTime => GetDayCycleByType(DayCycleType.Day).Duration;
    /// <summary>
    /// During night this is the fading progress of the day: 1 at rest, then falling toward 0 while
    /// the night-to-day transition runs.
    /// </summary>
    public float DayNormalizedTime => DayCycleType switch
    {
        DayCycleType.Day => _timer / GetDayCycleByType(DayCycleType.Day).Duration,
        DayCycleType.Night => IsChangingState ? _changeStateTimer : 1f,
        _ => throw new InvalidOperationException(),
    };
    public float NightNormalizedTime => DayCycleType switch
    {
        DayCycleType.Day => IsChangingState ? _changeStateTimer : 1f,
        DayCycleType.Night => _timer / GetDayCycleByType(DayCycleType.Night).Duration,
        _ => throw new InvalidOperationException(),
    };

    public void SetNightColor(Gradient color)
    {
        // Writes the slot that SetNight also changes. The ring is not rebuilt here.
        dayCycles[1].SetColor(color);
    }
    public event OnDayStatusChangeDelegate OnStatusChanging;
    public event OnDayStatusChangeDelegate OnStatusChanged;
    public event OnDayStartDelegate OnDayStart;
    public event OnDayEndDelegate OnDayEnd;
    public event OnWaveSetDelegate OnWaveSet;

    public event Action<PlayState> OnPlayStateChange;
    protected override void Awake()
    {
        base.Awake();
        CreateWholeDayCycle();
    }

    /// <summary>
    /// Runs on the server and on clients. Clients advance locally and are corrected by
    /// RpcSyncTimer.
    /// </summary>
    private void Update()
    {
        if (IsChangingState)
            return;

        if (IsPaused)
            return;

        _timer += Time.deltaTime;
        var currentDayCycle = _wholeDayCycles[CurrentCycle];
        var duration = currentDayCycle.Duration;
        // The clamp holds the timer at the slot's end while the cycle waits for a transition. The
        // light then stays at the gradient's end value and RemainingTime stays at zero.
        _timer = Mathf.Clamp(_timer, 0, duration);
        // 5초마다 동기화
        if (_timer >= _prevSyncTimer + 5f && isServer)
        {
            _prevSyncTimer = _timer;
            RpcSyncTimer(_timer);
        }
        RemainingTime = TimeSpan.FromSeconds(duration - _timer);

        var normalizedTime = _timer / duration;
        globalLight.SetColor(currentDayCycle.Color.Evaluate(normalizedTime));
        globalLight.SetIntensity(currentDayCycle.Intensity.Evaluate(normalizedTime));

        if (_timer < duration)
            return;

        // Only the server decides when a cycle ends. Clients stop here and wait for the RPC.
        if (!NetworkServer.active)
            return;

        if (CheckIsWaveRunning())
            return;

        // 다음 주기가 낮이면 상태 변경
        if (_wholeDayCycles[NextCycle].DayCycleType == DayCycleType.Day)
        {
            ServerChangeStatus();
        }
    }

    private bool CheckIsWaveRunning()
    {
        // && binds tighter than ||, so this reads as (enemies alive during night) || (a wave is
        // playing).
        return EntityManager.Instance.ObservableEnemies.Count > 0 && DayCycleType != DayCycleType.Day ||
               WaveManager.Instance.IsPlaying;
    }

    protected override void OnDestroy()
    {
        // Clears the status and day event subscribers before the singleton is torn down.
        OnStatusChanged = null;
        OnStatusChanging = null;
        OnDayStart = null;
        OnDayEnd = null;
        base.OnDestroy();
    }
    private void OnPauseStateChanged(bool oldState, bool newState)
    {
        // Runs as the SyncVar hook on clients. On the side that writes the value, it runs through
        // Network_isPaused, which calls it only when the value actually changes.
        OnPlayStateChange?.Invoke(newState ? PlayState.Pause : PlayState.Play);
    }

    private void CreateWholeDayCycle()
    {
        _wholeDayCycles[0] = GetDayCycleByType(DayCycleType.Day);
        _wholeDayCycles[1] = GetDayCycleByType(DayCycleType.Night);
        _wholeDayCycles[2] = GetDayCycleByType(DayCycleType.Day);
        _wholeDayCycles[3] = GetDayCycleByType(DayCycleType.Night);
        _wholeDayCycles[4] = GetDayCycleByType(DayCycleType.Day);
        _wholeDayCycles[5] = GetDayCycleByType(DayCycleType.Night);
        _wholeDayCycles[6] = GetDayCycleByType(DayCycleType.Day);
        _wholeDayCycles[7] = GetDayCycleByType(DayCycleType.Night);
        _wholeDayCycles[8] = GetDayCycleByType(DayCycleType.Day);
        _wholeDayCycles[9] = GetDayCycleByType(DayCycleType.Night);
    }

    private DayCycle GetDayCycleByType(DayCycleType dayCycleType)
    {
        // dayCycles is indexed by the enum's integer value.
        return dayCycles[(int)dayCycleType];
    }

    public DayCycle GetNextCycle()
    {
        // Returns the slot that the next transition will enter.
        return _wholeDayCycles[NextCycle];
    }

    [ClientRpc]
    private void RpcSyncTimer(float timer)
    {
        _timer = timer;
    }

    [Server]
    private void ServerChangeStatus()
    {
        // On a host, the ClientRpc also runs on the server's own instance. That is where the
        // isServer branches in ChangeState execute.
        RpcChangeState();
    }

    private async UniTask ChangeState()
    {
        // Setting this first freezes Update. It also makes SkipCycle and SetWave return early
        // until the transition finishes.
        IsChangingState = true;
        // This is read before _cycleIndex is incremented, because the fade targets the start
        // values of the next slot.
        var nextCycleType = _wholeDayCycles[NextCycle].DayCycleType;
        if (nextCycleType == DayCycleType.Day)
        {
            if (NetworkSingleton<WaveManager>.IsExist)
            {
                GameEvent.Invoke(new OnCombatEndEvent());
            }
            OnDayEnd?.Invoke(DayCount);
            AdaptationManager.OnDayCleared(DayCount);
        }

        OnStatusChanging?.Invoke(nextCycleType);
        globalLight.SetColor(_wholeDayCycles[NextCycle].Color.Evaluate(0f), changeDuration);
        // Tweens toward 0 the progress that NightNormalizedTime (day to night) or
        // DayNormalizedTime (night to day) reports while IsChangingState is set.
        DOTween.To(
            () => _changeStateTimer,
            v => _changeStateTimer = v,
            0f,
            changeDuration);
        // The code below this line waits until the intensity fade ends. The color fade and the
        // progress tween run alongside it for the same changeDuration.
        await globalLight.SetIntensity(_wholeDayCycles[NextCycle].Intensity.Evaluate(0f), changeDuration);

        DayCycleType = nextCycleType;
        TrackingHelper.UpdateContext();

        _cycleIndex++;
        _changeStateTimer = 1f; // 주기가 변했으니 경과시간도 초기화
        _timer = 0f; // 서버/클라 타이머 초기화
        _prevSyncTimer = 0f; // 서버->클라 전달 타이머도 
        // The day number goes up only when entering Day. For example, the night after day 2 leads
        // into day 3.
        if (nextCycleType == DayCycleType.Day)
        {
            DayCount++;
            _dayCountReactive.Value++;
            TrackingHelper.UpdateContext();
        }


        OnStatusChanged?.Invoke(DayCycleType);
        // If the cycle is paused on arrival, OnDayStart and the day statistics are skipped. The
        // else-if below also does nothing in that case, because the cycle type is Day.
        if (DayCycleType == DayCycleType.Day && !IsPaused)
        {
            if (isServer && this.DayCount > 0)
            {
                // Measured in Unity game-clock seconds since night start. It includes any paused
                // time and the fade into this day.
                float nightDuration = Time.time - _nightStartTime;
                bool nightBoss = NetworkSingleton<WaveManager>.IsExist ? NetworkSingleton<WaveManager>.Instance.CurrentWaveInfo.IsBossWave : false;
                string waveType = NetworkSingleton<WaveManager>.IsExist ? NetworkSingleton<WaveManager>.Instance.CurrentWaveInfo.Type.ToString() : "unknown";

                StatisticCollector.Collect("nightEnd", new
                {
                    enemiesKilled = _nightEnemiesKilled,
                    duration = nightDuration,
                    isBossWave = nightBoss,
                    waveType = waveType,
                });
                CollectWaveEndStats(nightDuration, nightBoss, waveType);
            }

            OnDayStart?.Invoke(DayCount);

            if (isServer)
            {
                MatchContext.DayCount = DayCount;
                MatchContext.CycleType = "day";
                bool bossWave = NetworkSingleton<WaveManager>.IsExist && NetworkSingleton<WaveManager>.Instance.CurrentWaveInfo.IsBossWave;
                StatisticCollector.Collect("dayStart", new { isBossWave = bossWave });
            }
        }
        else if (nextCycleType == DayCycleType.Night)
        {
            bool isBossWave = false;
            if (NetworkSingleton<WaveManager>.IsExist)
            {
                isBossWave = NetworkSingleton<WaveManager>.Instance.CurrentWaveInfo.IsBossWave;
                GameEvent.Invoke(new OnCombatStartEvent(isBossWave));
            }

            if (isServer)
            {
                // 밤이 돌아왔을 때
                // 이전 밤 데이터를 보냈으니 카운터 초기화
                MatchContext.CycleType = "night";
                _nightStartTime = Time.time;
                _nightEnemiesKilled = 0;

                // Snapshots the statistics when a night starts, before the GetWaveDelta reads in
                // CollectWaveEndStats when the next day begins.
                GameStatistic.TakeWaveSnapshot();

                StatisticCollector.Collect("nightStart", new
                {
                    isBossWave = isBossWave,
                    waveType = NetworkSingleton<WaveManager>.IsExist ? NetworkSingleton<WaveManager>.Instance.CurrentWaveInfo.Type.ToString() : "unknown"
                });
            }
        }

        IsChangingState = false;
    }

    [ClientRpc]
    private void RpcChangeState()
    {
        ChangeState().Forget();
    }

    [Server]
    public async UniTask SkipCycle()
    {
        if (IsChangingState || !isServer)
            return;

        await UniTask.WaitWhile(() => IsChangingState, cancellationToken: this.GetCancellationTokenOnDestroy());
        RpcChangeState();
    }
    [Server]
    public async UniTask SetWave(int waveCount,
        DayCycleType dayCycleType)
    {
        if (IsChangingState || !isServer)
            return;

        // OnWaveSet reaches clients before the jump itself is sent.
        RpcOnWaveSet(waveCount);
        await UniTask.WaitWhile(() => IsChangingState, PlayerLoopTiming.Update);
        RpcSetWave(waveCount, dayCycleType);
    }
    [ClientRpc]
    private void RpcOnWaveSet(int waveCount)
    {
        OnWaveSet?.Invoke(waveCount);
    }

    [ClientRpc]
    private void RpcSetWave(int waveCount, DayCycleType dayCycleType)
    {
        SetWaveAsync(waveCount, dayCycleType).Forget();
    }

    /// <summary>
    /// Always fires the day-end events, whatever the current slot is. It then jumps to the
    /// requested type and sets the day number directly instead of incrementing it.
    /// </summary>
    private async UniTask SetWaveAsync(int nextWave, DayCycleType nextCycleType)
    {
        _timer = 0f; // 서버/클라 타이머 초기화

        IsChangingState = true;

        if (NetworkSingleton<WaveManager>.IsExist)
        {
            GameEvent.Invoke(new OnCombatEndEvent());
        }
        OnDayEnd?.Invoke(DayCount);
        AdaptationManager.OnDayCleared(DayCount);

        OnStatusChanging?.Invoke(nextCycleType);
        globalLight.SetColor(GetDayCycleByType(nextCycleType).Color.Evaluate(0f), changeDuration);
        DOTween.To(() => _changeStateTimer,
            v => _changeStateTimer = v, 0f, changeDuration);
        await
            globalLight.SetIntensity(GetDayCycleByType(nextCycleType).Intensity.Evaluate(0f), changeDuration);

        // Steps at least one slot and stops at the first slot of the requested type. For example,
        // from index 4 (Day) a Day target goes to 5 and then stops at 6, while a Night target
        // stops at 5.
        while (true)
        {
            _cycleIndex++;

            if (_wholeDayCycles[CurrentCycle].DayCycleType == nextCycleType)
                break;
        }
        DayCycleType = nextCycleType;
        TrackingHelper.UpdateContext();
        _changeStateTimer = 1f; // 주기가 변했으니 경과시간도 초기화
        _timer = 0f; // 서버/클라 타이머 초기화
        _prevSyncTimer = 0f; // 서버->클라 전달 타이머도 
        DayCount = nextWave;
        _dayCountReactive.Value = nextWave;
        TrackingHelper.UpdateContext();
        OnStatusChanged?.Invoke(DayCycleType);
        // Unlike ChangeState, OnDayStart is raised here for night targets as well as day targets.
        if (!IsPaused)
        {

            OnDayStart?.Invoke(DayCount);

            if (isServer && nextCycleType == DayCycleType.Day)
            {
                MatchContext.DayCount = DayCount;
                MatchContext.CycleType = "day";
                bool isBossWave = NetworkSingleton<WaveManager>.IsExist && NetworkSingleton<WaveManager>.Instance.CurrentWaveInfo.IsBossWave;
                StatisticCollector.Collect("dayStart", new { isBossWave = isBossWave });
            }
            else if (isServer && nextCycleType == DayCycleType.Night)
            {
                MatchContext.CycleType = "night";
                _nightStartTime = Time.time;
                _nightEnemiesKilled = 0;

                GameStatistic.TakeWaveSnapshot();

                bool isBossWave = NetworkSingleton<WaveManager>.IsExist && NetworkSingleton<WaveManager>.Instance.CurrentWaveInfo.IsBossWave;
                StatisticCollector.Collect("nightStart", new
                {
                    isBossWave = isBossWave,
                    waveType = NetworkSingleton<WaveManager>.IsExist ? NetworkSingleton<WaveManager>.Instance.CurrentWaveInfo.Type.ToString() : "unknown"
                });
            }

            if (nextCycleType == DayCycleType.Night && NetworkSingleton<WaveManager>.IsExist)
            {
                var info = NetworkSingleton<WaveManager>.Instance.CurrentWaveInfo;
                GameEvent.Invoke(new OnCombatStartEvent(info.IsBossWave));
            }
        }

        IsChangingState = false;
    }
    /// <summary>
    /// Returns to slot 0 and sets the light at once, with no fade or RPC. DayCount is left
    /// unchanged.
    /// </summary>
    public void ResetDay()
    {
        _cycleIndex = 0;
        _timer = 0f;
        _prevSyncTimer = 0f;
        _changeStateTimer = 1f;
        IsChangingState = false;
        DayCycleType = DayCycleType.Day;
        TrackingHelper.UpdateContext();
        globalLight.SetColor(GetDayCycleByType(DayCycleType.Day).Color.Evaluate(0f));
        globalLight.SetIntensity(GetDayCycleByType(DayCycleType.Day).Intensity.Evaluate(0f));
        OnDayStart?.Invoke(DayCount);

        if (isServer)
        {
            MatchContext.DayCount = DayCount;
            MatchContext.CycleType = "day";

            bool isBossWave = NetworkSingleton<WaveManager>.IsExist
                && NetworkSingleton<WaveManager>.Instance.CurrentWaveInfo.IsBossWave;

            StatisticCollector.Collect("dayStart", new { isBossWave = isBossWave });
        }
    }

    public void SetDay(float duration)
    {
        // The new duration takes effect in the current slot too. If it is shorter than _timer, the
        // next Update clamps the timer to it.
        dayCycles[0].Duration = duration;
        CreateWholeDayCycle();
    }
    public void SetNight(float duration)
    {
        dayCycles[1].Duration = duration;
        CreateWholeDayCycle();
    }
    public void SetTimer(float getTime)
    {
        // The value is not clamped until the next Update. On clients, it is overwritten by the
        // next server sync.
        _timer = getTime;
    }
    public delegate void OnNightStartDelegate();
    public delegate void OnDayStartDelegate(int dayValue);
    public delegate void OnWaveSetDelegate(int dayValue);
    public delegate void OnDayEndDelegate(int endDayValue);
    public delegate void OnDayStatusChangeDelegate(DayCycleType dayCycleType);

    private float _nightStartTime;
    /// <summary>
    /// Reset on the server each time a night begins and reported in that night's nightEnd record.
    /// </summary>
    private int _nightEnemiesKilled;
    public void IncrementNightEnemiesKilled()
    {
        _nightEnemiesKilled++;
    }
    /// <summary>
    /// Sends one waveEnd record per player for the night that just ended, skipping null entries or
    /// entries without a player.
    /// </summary>
    private void CollectWaveEndStats(float nightDuration, bool isBossWave, string waveType)
    {
        // 모든 플레이어의 능력치 + 이번 웨이브 킬/데미지
        foreach (var poc in PlayerManager.Players)
        {
            if (poc == null || poc.Player == null)
                continue;

            var player = poc.Player;
            int pid = player.Id;

            StatisticCollector.Collect("waveEnd", new
            {
                playerId = pid,
                isAI = player.IsAI,
                level = player.PlayerLevel.Level,
                kills   = GameStatistic.GetWaveDelta(StatisticType.Kill, pid),
                damage  = GameStatistic.GetWaveDelta(StatisticType.Damage, pid),
                taken   = GameStatistic.GetWaveDelta(StatisticType.TakenDamage, pid),
                healed  = GameStatistic.GetWaveDelta(StatisticType.Heal, pid),
                deaths  = GameStatistic.GetWaveDelta(StatisticType.Death, pid),
                isDead = player.IsDead,
                health        = player.Health,
                maxHealth     = player.Stat.MaxHealth.Value,
                attackDamage  = player.Stat.AttackDamage.Value,
                moveSpeed     = player.Stat.MoveSpeed.Value,
                armor         = player.Stat.Armor.Value,
                critPercent   = player.Stat.CriticalPercent.Value,
                attackSpeed   = player.Stat.AttackSpeed.Value,
                traitCount = player.TraitHolder.Count,
                traitIds   = player.TraitHolder.PermanentTraits.Select(t => t.Data.Id).ToArray(),
                isBossWave    = isBossWave,
                waveType      = waveType,
                nightDuration = nightDuration,
            });
        }
    }
}
