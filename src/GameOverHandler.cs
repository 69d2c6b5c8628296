/*
 * Ends a networked run and records its outcome in static properties that Clear resets. The server
 * starts an ending when the last wave ends, when every player has died (through
 * LivingEntityManager's kill event, unless a LastChance stigma is applied), or through the
 * ending-specific death path. RPCs then play a sound, set the localized end text and run the fade
 * sequence on each client. After the fade, the server logs statistics and moves everyone to the
 * Lobby scene.
 */
using System;
using Floor;
using Mirror;
using R3;
using Steam;
using UnityEngine;
using TMPro;
using _02.Scripts.Util;
using Cysharp.Threading.Tasks;
using DG.Tweening;
using LitMotion;
using Stigma;
using Stigma.Implementation;
using Unity.Cinemachine;

[SingletonLifeTime(LifeTime.Scene)]
public class GameOverHandler : NetworkSingleton<GameOverHandler>
{
    [SerializeField] private CanvasGroup waveClearCanvasGroup;
    /// <summary>
    /// These are static, so the values survive the scene change to the Lobby until Clear resets
    /// them.
    /// </summary>
    public static bool IsGameStarted { get; private set; } = false;
    public static float StartTime { get; private set; }
    public static int WaveCount { get; private set; }
    public static int FloorCount { get; private set; }
    public static double ClearTime { get; private set; }
    public static bool IsClear { get; private set; }
    public static bool IsUnderworld { get; private set; }

    public bool IsGameOver => _isGameOver;

    private TMPFormatText _gameEndText;
    private bool _isGameOver;
    
    protected override void Awake()
    {
        base.Awake();
        StartTime = Time.time;
        // The cast requires the child TMP_Text to be a TMPFormatText and throws otherwise.
        _gameEndText = (TMPFormatText)waveClearCanvasGroup.GetComponentInChildren<TMP_Text>();
        IsGameStarted = true;
    }

    private void OnEnable()
    {
        LivingEntityManager.OnServerKill += OnServerKill;
    }

    /// <summary>
    /// RpcEndGame compares its text against the key sent here to mark the run as a clear.
    /// </summary>
    public void OnLastWaveEnded()
    {
        RpcPlaySound(SoundEnum.PositiveEndingSound);
        RpcEndGame("Script_GameEndLastWave");
    }

    public async UniTaskVoid OnEndingPlayersAllDied()
    {
        if (_isGameOver)
            return;
        
        _isGameOver = true;
        RpcPlaySound(SoundEnum.NegativeEndingSound);
        RpcEndGame("Script_PebblesAllDied");
        // Waits 5.2 s of unscaled time, past AsyncGameOver's 4 s slowdown and 1 s fade, before
        // swapping the text.
        await UniTask.WaitForSeconds(5.2f, true, cancellationToken: destroyCancellationToken);
        RpcUpdateTextAndClear("Script_PebblesAllDiedOnEnding");
    }

    [ClientRpc]
    private void RpcUpdateTextAndClear(string text)
    {
        FadeAndChangeTextAsync(text).Forget();
    }

    private async UniTaskVoid FadeAndChangeTextAsync(string text)
    {
        var tmp = (TMP_Text)_gameEndText;
        await tmp.DOFade(0f, 1f)
            .SetUpdate(true)
            .ToUniTask(TweenCancelBehaviour.Kill, destroyCancellationToken);
        _gameEndText.ChangeText(LanguageManager.Text(text));
        // The run is marked as cleared once the ending-specific text is shown.
        IsClear = true;
        
        await tmp.DOFade(1f, 1f)
            .SetUpdate(true)
            .ToUniTask(TweenCancelBehaviour.Kill, destroyCancellationToken);
    }

    [ClientRpc]
    private void RpcPlaySound(SoundEnum soundEnum)
    {
        MonoSingleton<SoundManager>.Instance.PauseAllAudioSource(AudioType.BGM, true);

        SoundData soundData = new SoundData
        {
            SoundEnum = soundEnum,
            AudioType = AudioType.UISFX,
            Position = LocalPlayer.Player.CenterPos,
            MinDistance = 0.1f,
            MaxDistance = 100f,
            Volume = 1f,
            Pitch = 1f,
            Loop = false
        };
        MonoSingleton<SoundManager>.Instance.PlaySound(soundData);
    }

    private void OnDisable()
    {
        LivingEntityManager.OnServerKill -= OnServerKill;
    }

    public void SetClearTime(double clearTime)
    {
        ClearTime = clearTime;
    }

    [ClientRpc]
    private void RpcEndGame(string text)
    {
        Define.MainCam.GetComponent<CinemachineBrain>().UpdateMethod = CinemachineBrain.UpdateMethods.LateUpdate;
        _gameEndText.ChangeText(LanguageManager.Text(text));
        // Only the last-wave key counts as a clear; the death keys leave IsClear false, which also
        // selects the slowed, delayed ending.
        IsClear = text == "Script_GameEndLastWave";
        SetClearTime(Time.time - StartTime);
        AsyncGameOver(IsClear == false).Forget();
        // The wave count prefers DayCycleManager's day count, falls back to the Underworld floor,
        // and is otherwise 0.
        WaveCount = NetworkSingleton<DayCycleManager>.IsExist
            ? NetworkSingleton<DayCycleManager>.Instance.DayCount
            : NetworkSingleton<Floor.Underworld>.IsExist
                ? (int)NetworkSingleton<Floor.Underworld>.Instance.CurrentFloor.CurrentValue
                : 0;
        FloorCount = NetworkSingleton<Floor.Underworld>.IsExist
            ? (int)NetworkSingleton<Floor.Underworld>.Instance.CurrentFloor.CurrentValue
            : 0;
        IsUnderworld = NetworkSingleton<Floor.Underworld>.IsExist && NetworkSingleton<Floor.Underworld>.Instance.IsUnderworld.CurrentValue;
        
        if (IsClear)
        {
            Achievements.ACH_TheEnd.Unlock();
            if(PlayerManager.RoomPlayerCount >= 5)
                Achievements.ACH_BetterTogether.Unlock();
        }
    }

    private async UniTask AsyncGameOver(bool delay = true)
    {
        _isGameOver = true;

        if (delay)
        {
            // Slows play to a tenth of normal speed for 4 s of real time; the wait ignores time
            // scale, so it does not stretch to 40 s.
            Time.timeScale = 0.1f;
            await UniTask.WaitForSeconds(4f, ignoreTimeScale:true, cancellationToken:this.GetCancellationTokenOnDestroy());
        }

        waveClearCanvasGroup.gameObject.SetActive(true);
        await waveClearCanvasGroup.DOFade(1f, 1f)
            .SetUpdate(true)
            .ToUniTask(TweenCancelBehaviour.Kill, destroyCancellationToken);
        
        await UniTask.WaitForSeconds(2f, true, cancellationToken:this.destroyCancellationToken);
        // Normal speed is restored before the server switches scenes.
        Time.timeScale = 1;

        // Only the server logs statistics and changes the scene; clients follow Mirror's scene
        // change.
        if (isServer)
        {
            StatisticCollector.Collect("endingWatched", (IsClear, ClearTime, WaveCount, FloorCount, IsUnderworld));
            CustomNetworkManager.Instance.ServerChangeScene("Lobby");
        }
    }

    private void OnServerKill(AttackEvent attackEvent)
    {
        // Every death of a Player runs this check, but the game ends only when all registered
        // players are dead.
        if (attackEvent.target is not Player)
            return;

        if (!PlayerManager.Players.TrueForAll(player => player.Player.IsDead))
            return;
        
        // LastChance is checked before _isGameOver, so it still triggers even after an ending has
        // been signalled.
        if (NetworkSingleton<StigmaHolder>.IsExist && NetworkSingleton<StigmaHolder>.Instance.IsApplied<LastChance>())
        {
            NetworkSingleton<StigmaHolder>.Instance.GetStigma<LastChance>().TriggerLastChance();
            return;
        }

        if (_isGameOver)
            return;
        
        _isGameOver = true;
        RpcPlaySound(SoundEnum.NegativeEndingSound);
        RpcEndGame("Script_PebblesAllDied");
    }

    /// <summary>
    /// Revives the player, heals them to full max health and spawns an angel effect at their feet.
    /// </summary>
    public void RespawnPlayer(Player player)
    {
        player.Respawn();
        player.TakeHeal(new HealEvent(player, player.Stat.MaxHealth.Value, HealEventTypes.Trait, true, true, true));
        NetworkSingleton<EffectManager>.Instance.CreateAngelEffect(player.PlayerFootTransform.position, Vector3.zero);
    }

    /// <summary>
    /// Resets every static result; with IsGameStarted false, ResultDisplay hides its target on its
    /// next Awake.
    /// </summary>
    public static void Clear()
    {
        IsGameStarted = false;
        StartTime = 0;
        WaveCount = 0;
        FloorCount = 0;
        ClearTime = 0;
        IsClear = false;
        IsUnderworld = false;
    }
}
