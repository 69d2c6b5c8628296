/*
 * Drives the clock text. During the day it counts down the cycle's remaining seconds every frame;
 * at night it shows how many monsters remain, animating the number toward the latest count. The
 * server keeps that total in a synced field and sets it from the wave's count at day start. It
 * then adds one per non-Manager summon spawned and subtracts one per monster killed, and clients
 * follow through the sync hook. All subscriptions and per-frame work begin only after the local
 * player is initialized.
 */
using System;
using Cysharp.Threading.Tasks;
using DG.Tweening;
using SolmeLia;
using UnityEngine;
using LitMotion;
using Mirror;
using UnityEngine.Serialization;

public class ClockUI : NetworkBehaviour
{
    [FormerlySerializedAs("_clockCountText")] [SerializeField]
    private TMPro.TMP_Text clockCountText;

    [FormerlySerializedAs("_monsterRemainingCountColor")] [SerializeField]
    private Color monsterRemainingCountColor;

    [FormerlySerializedAs("_monsterClearCountColor")] [SerializeField]
    private Color monsterClearCountColor;
    
    [FormerlySerializedAs("_dayTextColor")] [SerializeField]
    private Color dayTextColor;

    private MotionHandle _countMotionHandle;

    private RectTransform _rectTransform;
    /// <summary>
    /// Value currently shown; it trails _entityCount while a count animation runs and is the start
    /// point of the next one.
    /// </summary>
    private int _displayEntityCount;
    /// <summary>
    /// The hook restarts the count animation whenever the value changes. The initial 30 holds only
    /// until GetAllEnemiesCount sets the wave total.
    /// </summary>
    [SyncVar(hook = nameof(OnEntityCountChanged))]
    private int _entityCount = 30;

    private Vector2 _initPos;
    private bool _isInitialized = false;
    
    /// <summary>
    /// Allows one shake per day: cleared when the countdown enters its last five seconds and set
    /// again when the day begins.
    /// </summary>
    private bool _isShakeAble = true;
    private int _maxEntityCount;
    /// <summary>
    /// True from the start of night until the count-up animation completes; it suppresses the pop
    /// effect while the number climbs from 0.
    /// </summary>
    private bool _isCounting = false;

    Tween _sizeTween;

    private void Start()
    {
        PlayerManager.OnLocalPlayerInitialized += OnLocalPlayerInitialized;
        _rectTransform = GetComponent<RectTransform>();
        _initPos = _rectTransform.anchoredPosition;
    }

    void Update()
    {
        // The day cycle manager is not read until the local player is initialized.
        if (_isInitialized == false)
            return;

        var remainTime = (float)NetworkSingleton<DayCycleManager>.Instance.RemainingTime.TotalSeconds;
        UpdateTextWhenDay(remainTime);
    }
    
    private void OnDestroy()
    {
        PlayerManager.OnLocalPlayerInitialized -= OnLocalPlayerInitialized;
        if (NetworkSingleton<DayCycleManager>.IsExist)
        {
            NetworkSingleton<DayCycleManager>.Instance.OnStatusChanged -= OnDayStatusChanged;
            NetworkSingleton<DayCycleManager>.Instance.OnStatusChanging -= OnDayStatusChanging;
            NetworkSingleton<DayCycleManager>.Instance.OnDayStart -= GetAllEnemiesCount;
        }

        LivingEntityManager.OnServerKill -= OnServerKill;
        GlobalEvent.OnSpawnedLivingEntityEvent -= OnSpawnedLivingEntity;
    }
    
    private void OnLocalPlayerInitialized()
    {
        _isInitialized = true;
        var daycycle = NetworkSingleton<DayCycleManager>.Instance;
        daycycle.OnStatusChanged += OnDayStatusChanged;
        daycycle.OnStatusChanging += OnDayStatusChanging;
        daycycle.OnDayStart += GetAllEnemiesCount;
        LivingEntityManager.OnServerKill += OnServerKill;
        GlobalEvent.OnSpawnedLivingEntityEvent += OnSpawnedLivingEntity;

        // This is passed as state so the lambda needs no captured variable; the initial total is
        // set once every player has loaded.
        UniTask.Void(async state =>
        {
            await UniTask.WaitUntil(() => PlayerManager.IsAllLoaded);

            state.GetAllEnemiesCount(NetworkSingleton<DayCycleManager>.Instance.DayCount);
        }, this);
    }

    private void OnDayStatusChanging(DayCycleType dayCycleType)
    {
        switch (dayCycleType)
        {
            case DayCycleType.Day:
            {
                var remainTime = (float)NetworkSingleton<DayCycleManager>.Instance.RemainingTime.TotalSeconds;
                UpdateTextWhenDay(remainTime);

                break;
            }
            case DayCycleType.Night:
            {
                // Resets the shown value so the night display starts at 0.
                _displayEntityCount = 0;
                UpdateTextWhenNight(_displayEntityCount);
                // Boss waves show no count; UpdateTextWhenNight also returns early for them, so
                // the text stays blank.
                if (NetworkSingleton<WaveManager>.Instance.CurrentWaveInfo.IsBossWave)
                {
                    clockCountText.text = "";
                }
                break;
            }
            default:
                throw new ArgumentOutOfRangeException(nameof(dayCycleType), dayCycleType, null);
        }
    }
    
    private void OnSpawnedLivingEntity(LivingEntity entity)
    {
        // Only the server changes the synced total; clients receive it through the hook.
        if (!NetworkServer.active)
            return;

        // 먼저 Summonable Null아닌지 확인
        if (entity.Summonable == null)
        {
            return;
        }
        
        // Summons of Manager type leave the total unchanged; every other summon adds one.
        if (entity.Summonable.SummonType == SummonType.Manager)
            return;

        _entityCount += 1;
        // Calls the hook directly so this instance's display animates at once; the hook ignores
        // the oldCount argument.
        OnEntityCountChanged(0 , _entityCount);
    }

    private void OnServerKill(AttackEvent attackEvent)
    {
        // Kills with no target or a non-monster target leave the total unchanged.
        if(attackEvent.target == null || attackEvent.target.Team != TeamType.Monster)
            return;
        
        _entityCount -= 1;
        OnEntityCountChanged(0, _entityCount);
    }

    private void OnDayStatusChanged(DayCycleType cycleType)
    {
        switch (cycleType)
        {
            case DayCycleType.Day:
            {
                _isShakeAble = true;
                var remainTime = (float)NetworkSingleton<DayCycleManager>.Instance.RemainingTime.TotalSeconds;
                UpdateTextWhenDay(remainTime);
                break;
            }
            case DayCycleType.Night:
            {
                _displayEntityCount = 0;
                UpdateTextWhenNight(_displayEntityCount);
                if (NetworkSingleton<WaveManager>.Instance.CurrentWaveInfo.IsBossWave)
                {
                    clockCountText.text = "";
                }
                
                // Marks the count-up from 0 to the current total, so the pop effect stays off
                // until it finishes.
                _isCounting = true;
                OnEntityCountChanged(0, _entityCount);
                break;
            }
            default:
                throw new ArgumentOutOfRangeException(nameof(cycleType), cycleType, null);
        }
    }

    /// <summary>
    /// Sets both the maximum, used for the night color scale, and the live total to the wave's
    /// count for the given day.
    /// </summary>
    private void GetAllEnemiesCount(int dayCount)
    {
        // 이곳에서 몇마리인지 정함
        _maxEntityCount = NetworkSingleton<WaveManager>.Instance.GetWaveInfo(dayCount).TotalManagerTypeCount;

        _entityCount = _maxEntityCount;
    }

    /// <summary>
    /// 낮에 시계 초단위 표현
    /// </summary>
    private void UpdateTextWhenDay(float remainTime)
    {
        // Each guard leaves the last text in place: a finished timer, no manager, night, or a
        // cycle change in progress.
        if (remainTime <= 0)
        {
            return;
        }
        
        if (NetworkSingleton<DayCycleManager>.IsExist == false)
        {
            return;
        }
        
        if(NetworkSingleton<DayCycleManager>.Instance.DayCycleType == DayCycleType.Night)
        {
            return;
        }
        
        if (NetworkSingleton<DayCycleManager>.Instance.IsChangingState)
        {
            return;
        }
        
        var clockText = remainTime.ToIntString();
        // In the last five seconds the digits switch to monsterRemainingCountColor and the shake
        // can start.
        var isTimeShort = remainTime <= 5.0f;
        var htmlColor = isTimeShort ? "#" + ToHex(monsterRemainingCountColor) : "#" + ToHex(dayTextColor);

        // 타이머 몇 초 남으면 흔들리는 연출
        if (isTimeShort && _isShakeAble)
        {
            _isShakeAble = false;
            
            // Shakes for 5 s with strength 3 and vibrato 25; on completion the anchored position
            // is restored to the one captured in Start.
            transform.DOShakePosition(5f, 3,25).OnComplete(()=>
            {
                // 흔들림 실수로 타이머 텍스트 위치 위치 안맞는거 방지
                _rectTransform.anchoredPosition = _initPos;
            });
        }

        clockCountText.text = "<color=" + htmlColor + ">" + clockText + "</color>";
    }

    /// <summary>
    /// 밤에 몇마리 잡았는지 표현
    /// </summary>
    private void UpdateTextWhenNight(int entityCount)
    {
        if (NetworkSingleton<DayCycleManager>.IsExist == false)
        {
            return;
        }
        
        if(NetworkSingleton<DayCycleManager>.Instance.DayCycleType == DayCycleType.Day)
        {
            return;
        }
        
        if (NetworkSingleton<WaveManager>.Instance.CurrentWaveInfo.IsBossWave)
            return;
        
        var clockText = entityCount.ToString();
        
        // Color scale from the remaining color to the clear color. With _maxEntityCount 30, a
        // count of 30 gives t 0 and 20 gives 0.5; 10 or fewer is forced to 1 below.
        var t = 1 - (entityCount - 10f) / (_maxEntityCount - 10f);
        if (entityCount <= 10)
            t = 1;
        var clockTextColor = Color.Lerp(monsterRemainingCountColor, monsterClearCountColor, t);

        // The test reads the synced total, not the animated value. Once the target is 10 or fewer
        // and no count-up runs, each new shown value scales the text to 2x and back (0.2 s each
        // way), unless a pop is still playing.
        if (!_isCounting && _entityCount <= 10)
        {
            if (_beforeEntityCount != entityCount)
            {
                _beforeEntityCount = entityCount;
                if((_sizeTween == null || !_sizeTween.IsActive()))
                {
                    _sizeTween = clockCountText.DOScale(2.0f, 0.2f).SetLoops(2, DG.Tweening.LoopType.Yoyo).SetEase(DG.Tweening.Ease.InQuad);
                } 
            }
        }

        clockCountText.text = "<color=#" + ToHex(clockTextColor) + ">" + clockText + "</color>";
    }
    
    private static string ToHex(Color color)
    {
        // Drops alpha and truncates each channel: (1, 0.5, 0) gives 255, 127, 0, so "FF7F00".
        return $"{(int)(color.r * 255):X2}{(int)(color.g * 255):X2}{(int)(color.b * 255):X2}";
    }

    private int _beforeEntityCount;
    /// <summary>
    /// 몇마리 잡았는지 총 마리 수에서 몇마리 잡는지 줄이는 연출 처리
    /// </summary>
    private void OnEntityCountChanged(int oldCount, int entityCount)
    {
        // A running motion is cancelled and the new one starts from the shown value, so
        // retargeting mid-animation continues from the current number instead of jumping.
        if (_countMotionHandle.IsActive()) _countMotionHandle.Cancel();

        // Interpolates the integer count over 0.5 s; each step stores the shown value and redraws
        // the night text, which ignores it during the day.
        _countMotionHandle =
            LMotion.Create(_displayEntityCount, entityCount, 0.5f)
                .WithEase(LitMotion.Ease.OutQuad)
                .WithOnComplete(() =>
                {
                    _isCounting = false;
                })
                .Bind(this, (value, state) =>
                {
                    _displayEntityCount = value;
                    state.UpdateTextWhenNight(value);
                });
    }
}
