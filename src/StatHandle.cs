/*
 * Applies timed stat buffs to LivingEntities and shows a buff effect on clients. AddBuff records
 * each buff in a static table keyed by entity and by the stat dictionary itself, so every
 * StatHandle shares the same timers. A first application adds modifiers and starts a per-frame
 * countdown, while a repeat only adds time. When a countdown reaches zero, the entry and its
 * modifiers are removed. Clear runs on the server, strips everything and bumps a static generation
 * counter that makes running countdowns exit without touching the emptied table.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Cysharp.Threading.Tasks;
using Data;
using CyvaVan.Data;
using Mirror;
using UnityEngine;

public class StatHandle : NetworkBehaviour
{
    /// <summary>
    /// Inner keys are compared by reference, so two dictionaries with equal contents count as
    /// separate buffs; the float is the number of seconds left.
    /// </summary>
    private static readonly Dictionary<LivingEntity, Dictionary<Dictionary<StatType, StatCalculate>, float>>
        BuffTimerDict = new();

    private GameObject _buffEffectPrefab;

    /// <summary>
    /// Static and only ever incremented by Clear; each countdown captures it at start and stops
    /// when it changes.
    /// </summary>
    private static int _clearGeneration;

    public void AddStat(BuffHandle potionItem, LivingEntity livingEntity)
    {
        AddBuff(potionItem.AreaApplyStats, potionItem.AreaApplyTime, livingEntity);
        if (potionItem.AreaApplyEffectPrefab.Value == null) return;

        // The prefab is stored in a field because the RPC only sends the entity and colour; a
        // remote client, whose copy is never set here, reads it from the buff row in the RPC.
        _buffEffectPrefab = potionItem.AreaApplyEffectPrefab.Value;
        RpcBuffEffectPrefab(livingEntity, potionItem.AreaApplyEffectColor);
    }

    /// <summary>
    /// Only entities of the target type within AreaApplyRadius of buffStartPos, inclusive, get the
    /// buff, and each hit sends its own effect RPC.
    /// </summary>
    public void AddPotionStatInRange(BuffHandle potionItem, Transform buffStartPos)
    {
        foreach (var entity in EntityManager.Instance.GetEntitiesByType(potionItem.AreaApplyTargetType))
        {
            if (entity is not LivingEntity livingEntity) continue;

            var distance = Vector3.Distance(buffStartPos.position, livingEntity.transform.position);
            if (distance > potionItem.AreaApplyRadius) continue;

            AddBuff(potionItem.AreaApplyStats, potionItem.AreaApplyTime, livingEntity);
            if (potionItem.AreaApplyEffectPrefab.Value == null) continue;
            _buffEffectPrefab = potionItem.AreaApplyEffectPrefab.Value;
            RpcBuffEffectPrefab(livingEntity, potionItem.AreaApplyEffectColor);
        }
    }

    public void AddStatInRange(EntityType targetType, Transform buffStartPos, float radius,
        Dictionary<StatType, StatCalculate> applyStats, float applyStatTime, GameObject effectPrefab,
        Color effectColor)
    {
        foreach (var entity in EntityManager.Instance.GetEntitiesByType(targetType))
        {
            if (entity is not LivingEntity livingEntity) continue;

            var distance = Vector3.Distance(buffStartPos.position, livingEntity.transform.position);
            if (distance > radius) continue;

            AddBuff(applyStats, applyStatTime, livingEntity);
            if (effectPrefab == null) continue;
            _buffEffectPrefab = effectPrefab;
            RpcBuffEffectPrefab(livingEntity, effectColor);
        }
    }

    public void AddBuff(Dictionary<StatType, StatCalculate> statDictionary, float buffTime, LivingEntity livingEntity)
    {
        // Example: a 5-second buff applied again after 2 seconds leaves 3 + 5 = 8 seconds, and the
        // modifiers are not added twice and no second countdown starts.
        if (!BuffTimerDict.ContainsKey(livingEntity))
            BuffTimerDict.Add(livingEntity, new Dictionary<Dictionary<StatType, StatCalculate>, float>());

        if (BuffTimerDict[livingEntity].ContainsKey(statDictionary))
        {
            BuffTimerDict[livingEntity][statDictionary] += buffTime;
            return;
        }

        BuffTimerDict[livingEntity].Add(statDictionary, buffTime);
        AddStat(statDictionary, livingEntity);
    }

    private void AddStat(Dictionary<StatType, StatCalculate> statDictionary, LivingEntity livingEntity)
    {
        // The stat dictionary is handed to GetModifier, and the same dictionary is the source
        // later passed to RemoveStatModifiersFromSource.
        foreach (var (statType, calculate) in statDictionary)
            livingEntity.Stat[statType].AddStatModifier(calculate.GetModifier(statDictionary));

        WaitBuffTime(statDictionary, livingEntity).Forget();
    }

    private async UniTask WaitBuffTime(Dictionary<StatType, StatCalculate> statDictionary, LivingEntity livingEntity)
    {
        var generation = _clearGeneration;
        // Counts down by frame time, one frame per Yield; the loop ends when time runs out or a
        // Clear has happened since the task began.
        while (generation == _clearGeneration && BuffTimerDict[livingEntity][statDictionary] > 0f)
        {
            BuffTimerDict[livingEntity][statDictionary] -= Time.deltaTime;
            await UniTask.Yield();
        }

        // If Clear has run since this task started, its entries and modifiers are already gone.
        if (generation != _clearGeneration) return;
        BuffTimerDict[livingEntity].Remove(statDictionary);
        RemoveStat(livingEntity, statDictionary);
    }

    private void RemoveStat(LivingEntity livingEntity, Dictionary<StatType, StatCalculate> source)
    {
        livingEntity.Stat.RemoveStatModifiersFromSource(source);
    }

    [ClientRpc]
    private void RpcBuffEffectPrefab(LivingEntity livingEntity, Color effectColor)
    {
        // A remote client never ran the server's AddStat, so it takes the prefab from the buff row
        // of the handle beside this one that made the call.
        if (_buffEffectPrefab == null)
            foreach (var holder in GetComponents<IWithData<BuffHandle>>())
                _buffEffectPrefab ??= holder.Data?.AreaApplyEffectPrefab.Value;

        NetworkSingleton<EffectManager>.Instance.CreateEffect(_buffEffectPrefab, livingEntity.transform.position,
            Quaternion.identity, effectColor, -1, livingEntity.gameObject);
    }

    [Server]
    public void Clear()
    {
        // Removes every modifier still applied, then drops all timers and ends the running
        // countdown tasks.
        foreach (var (livingEntity, buffTimers) in BuffTimerDict)
        foreach (var (statDictionary, time) in BuffTimerDict[livingEntity])
            RemoveStat(livingEntity, statDictionary);
        BuffTimerDict.Clear();
        // Incrementing after clearing lets countdowns waiting on Yield see the change and return
        // before they index the emptied table, which would otherwise throw KeyNotFoundException.
        _clearGeneration++;
    }
}
