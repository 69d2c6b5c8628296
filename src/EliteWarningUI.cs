/*
 * Elite variant of the boss warning that fires when a spawned entity's data carries a warning
 * title, sending the localized title and description to clients before showing it.
 */
using DG.Tweening;
using Mirror;
using TMPro;
using UnityEngine;

public class EliteWarningUI : BossWarningUI
{
    [SerializeField] protected TextMeshProUGUI descText;

    /// <summary>
    /// Does not call the base Start, so combat and night warnings are never subscribed here; only
    /// spawned entities and the day-start reset are.
    /// </summary>
    protected override void Start()
    {
        if (!NetworkServer.active)
            return;
        
        GlobalEvent.OnSpawnedLivingEntityEvent += OnSpawnedLivingEntity;

        PlayerManager.OnLocalPlayerInitialized += () =>
        {
            NetworkSingleton<DayCycleManager>.Instance.OnDayStart += OnDayStart;
        };
    }

    protected override void OnDestroy()
    {
        base.OnDestroy();
        GlobalEvent.OnSpawnedLivingEntityEvent -= OnSpawnedLivingEntity;
    }

    /// <summary>
    /// Any entity whose WarningTitle is not the literal "None" qualifies.
    /// </summary>
    protected override bool IsWarningCondition(LivingEntity livingEntity)
    {
        return livingEntity.Data.WarningTitle != "None";
    }

    private void OnSpawnedLivingEntity(LivingEntity livingEntity)
    {
        // Since only OnDayStart clears IsBossWarning here, at most one elite warning is sent per
        // day.
        if (IsBossWarning)
            return;
        
        if (!IsWarningCondition(livingEntity))
            return;
        
        var title = livingEntity.Data.WarningTitle;
        var desc = livingEntity.Data.WarningDesc;
        
        // The text RPC is issued before the warning RPC so that the texts are filled in when
        // DirectBossWarning runs.
        RpcUpdateText(title, desc);
        
        IsBossWarning = true;
        RpcWarning();
    }
    
    [ClientRpc]
    protected override void RpcWarning()
    {
        DirectBossWarning();
    }
    
    [ClientRpc]
    protected void RpcUpdateText(string title, string desc)
    {
        bossText.text = LanguageManager.Text(title);
        descText.text = LanguageManager.Text(desc);
    }
}
