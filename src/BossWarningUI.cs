/*
 * Server-side logic that decides when the boss warning appears and pushes it to every client
 * through a ClientRpc. On the server, Start hooks day-cycle events once the local player is
 * initialized and subscribes to underworld combat start and end events. A warning fires when a
 * boss-wave combat starts outside the underworld, or when the status changes to night on a
 * boss-wave day. IsBossWarning blocks repeats until combat ends or a new day starts.
 */
using System;
using DG.Tweening;
using Mirror;
using TMPro;
using UnityEngine;
using UnityEngine.SceneManagement;

public class BossWarningUI : WarningUI
{
    /// <summary>
    /// Server-side flag that is set when a warning is sent and cleared by combat end or day start.
    /// </summary>
    protected bool IsBossWarning;

    protected override void Awake()
    {
        base.Awake();
        _canvasGroup = GetComponent<CanvasGroup>();
    }

    protected virtual void Start()
    {
        // Clients subscribe to nothing here; they only receive RpcWarning.
        if (!NetworkServer.active)
            return;
        PlayerManager.OnLocalPlayerInitialized += () =>
        {
            NetworkSingleton<DayCycleManager>.Instance.OnDayStart += OnDayStart;
        };

        PlayerManager.OnLocalPlayerInitialized += () =>
        {
            NetworkSingleton<DayCycleManager>.Instance.OnStatusChanging += OnStatusChanging;
        };

        GameEvent.Subscribe<InGameEvent.UnderworldEvent.OnCombatStartEvent>(OnCombatStart);
        GameEvent.Subscribe<InGameEvent.UnderworldEvent.OnCombatEndEvent>(OnCombatEnd);
    }

    private void OnCombatStart(InGameEvent.UnderworldEvent.OnCombatStartEvent obj)
    {
        if (!obj.isBossWave)
            return;

        if (!NetworkSingleton<Floor.Underworld>.IsExist)
            return;

        if (NetworkSingleton<Floor.Underworld>.Instance.IsUnderworld.CurrentValue)
            return;

        IsBossWarning = true;
        RpcWarning();
    }

    private void OnCombatEnd(InGameEvent.UnderworldEvent.OnCombatEndEvent obj)
    {
        IsBossWarning = false;
    }

    private void OnStatusChanging(DayCycleType dayCycleType)
    {
        if (IsBossWarning)
            return;
        
        var currentDay = NetworkSingleton<DayCycleManager>.Instance.DayCount;
        var isBossWave = NetworkSingleton<WaveManager>.Instance.GetWaveInfo(currentDay).IsBossWave;
        if(!isBossWave || dayCycleType != DayCycleType.Night)
            return;
        IsBossWarning = true;
        RpcWarning();
    }

    protected void OnDayStart(int dayValue)
    {
        IsBossWarning = false;
    }

    [ClientRpc]
    protected virtual void RpcWarning()
    {
        DirectBossWarning();
    }

    /// <summary>
    /// An entity with an IPingable is judged by its ping type alone; any other entity is judged by
    /// its Boss entity-type flag.
    /// </summary>
    protected virtual bool IsWarningCondition(LivingEntity livingEntity)
    {
        if (livingEntity.TryGetComponent<IPingable>(out var pingable))
        {
            return pingable.PingType == PingType.Boss;
        }
        return livingEntity.EntityType.HasFlagNonAlloc(EntityType.Boss);
    }
}
