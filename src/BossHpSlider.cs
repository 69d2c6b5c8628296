/*
 * Puts a health bar on screen for each boss that spawns. The server hears the global spawn event,
 * keeps only bosses that ask for a bar, and sends an RPC so each client takes a slider from the
 * pool. The slider is picked by the boss's data id, with the "Default" entry as fallback, shown
 * after InGameUI.HideDuration, and tracked in _activeHpSliders until OnElementRemoved drops it.
 */
using System;
using System.Collections.Generic;
using Cysharp.Threading.Tasks;
using Mirror;
using R3;
using UnityEngine;
using UnityEngine.Serialization;
using _02.Scripts.Entity.StructureEntity.Nexus.UI;

[Serializable]
public class BossHpData
{
    /// <summary>
    /// Matched against LivingEntity.Data.Id; the entry with id "Default" serves any boss without
    /// its own entry.
    /// </summary>
    [FormerlySerializedAs("Id")] public string id = "Default";
    [FormerlySerializedAs("HpSliderElement")] public BossHpSliderElement hpSliderElement;
}

[SingletonLifeTime(LifeTime.Scene)]
public class BossHpSlider : NetworkSingleton<BossHpSlider>
{
    [FormerlySerializedAs("_hpSliderElements")] [SerializeField] private List<BossHpData> hpSliderElements = new();
    private BossHpSliderElement _defaultHpSliderElement;
    private readonly List<BossHpSliderElement> _activeHpSliders = new();

    public IReadOnlyCollection<BossHpSliderElement> ActiveHpSliders => _activeHpSliders;

    private void OnEnable()
    {
        Canvas.ForceUpdateCanvases();
    }

    private void Start()
    {
        GlobalEvent.OnSpawnedLivingEntityEvent += OnSpawnedLivingEntity;

        foreach (BossHpData data in hpSliderElements)
        {
            // Hides the serialized elements, which are passed to PoolManager.Get as templates.
            data.hpSliderElement.gameObject.SetActive(false);
        }

        _defaultHpSliderElement = hpSliderElements.Find(data => data.id == "Default")?.hpSliderElement;
    }

    protected override void OnDestroy()
    {
        base.OnDestroy();
        GlobalEvent.OnSpawnedLivingEntityEvent -= OnSpawnedLivingEntity;
    }

    private void OnSpawnedLivingEntity(LivingEntity livingEntity)
    {
        if (!IsBoss(livingEntity))
        {
            return;
        }

        if (!livingEntity.TryGetComponent<BossBase>(out var boss))
        {
            return;
        }

        if (!boss.ShowHpSlider)
        {
            return;
        }

        // Only an active server sends the RPC, which then runs on the clients.
        if (NetworkServer.active)
        {
            RpcSpawnHpSliderElement(livingEntity);
        }
    }

    [ClientRpc]
    private void RpcSpawnHpSliderElement(LivingEntity livingEntity)
    {
        var bossHpSliderElement = hpSliderElements.Find(data => data.id == livingEntity.Data.Id)?.hpSliderElement;

        // Without a "Default" entry nothing is spawned, even when a boss-specific entry was found.
        if (_defaultHpSliderElement == null)
        {
            return;
        }

        if (bossHpSliderElement == null)
        {
            bossHpSliderElement = _defaultHpSliderElement;
        }

        var spawned = PoolManager.Get(bossHpSliderElement, gameObject.transform);
        ActiveHPSliderAsync(spawned, livingEntity).Forget();
    }

    private async UniTask ActiveHPSliderAsync(BossHpSliderElement bossHpSliderElement, LivingEntity livingEntity)
    {
        // The slider is activated, initialized and added to the active list only after this wait,
        // so ActiveHpSliders does not include it during the delay.
        await UniTask.WaitForSeconds(InGameUI.HideDuration);

        bossHpSliderElement.gameObject.SetActive(true);
        bossHpSliderElement.Initialize(livingEntity);
        _activeHpSliders.Add(bossHpSliderElement);
    }

    public void OnElementRemoved(BossHpSliderElement bossHpSliderElement)
    {
        _activeHpSliders.Remove(bossHpSliderElement);
    }

    protected virtual bool IsBoss(LivingEntity livingEntity)
    {
        // A pingable entity is judged by its PingType alone; the EntityType flag is only checked
        // when there is no IPingable.
        if (livingEntity.TryGetComponent(out IPingable pingable))
        {
            return pingable.PingType == PingType.Boss;
        }

        return livingEntity.EntityType.HasFlagNonAlloc(EntityType.Boss);
    }
}
