/*
 * Creates status effects on LivingEntities and hands them to each entity's LastingEffectHolder,
 * either plainly or also tracked for a day or for combat. AddStatus maps the requested
 * StatusEffect to a concrete LastingEffect. It also keeps a per-handle history of which entity got
 * an effect from this handle and when. A background task drops that history once the recorded
 * effect's Duration has passed since the latest application. AddPotionStatusInRange loops over
 * nearby entities and every flag set on a potion's area status, and Clear removes the recorded
 * effects.
 */
using System;
using System.Collections.Generic;
using Cysharp.Threading.Tasks;
using Data;
using Mirror;
using UnityEngine;

public class StatusHandle : NetworkBehaviour
{
    /// <summary>
    /// Holds one entry per target: the first effect this handle applied to it, and the time of the
    /// latest application, which later calls refresh.
    /// </summary>
    private Dictionary<LivingEntity, (LastingEffects.LastingEffect lastingEffect, float appliedTime)> _appliedEntities =
        new();
    private GameObject _effectPrefab;

    public class StatusEffectParameters
    {
        public StatusEffect StatusEffect { get; init; }
        public float Duration { get; init; }
        /// <summary>
        /// Used when a caller leaves StatusAmount unset; only some effect types take an amount.
        /// </summary>
        public float StatusAmount { get; init; } = 3.0f;
        public LivingEntity TargetEntity { get; init; }
        public LivingEntity Attacker { get; init; }
    }

    /// <summary>
    ///     낮에만 유지되는 상태효과
    /// </summary>
    public void AddStatusForDay(StatusEffectParameters parameters, int day)
    {
        // AddStatus returns null when the target is immune, is invincible against a negative
        // status, or the status maps to no effect; in that case nothing is tracked for day or
        // combat.
        var status = AddStatus(parameters);
        if (status == null) return;

        // Day and combat tracking only happens on the server. DayCycleManager takes priority, and
        // with neither manager present the effect stays as AddStatus added it.
        if (NetworkServer.active == false) return;

        if (NetworkSingleton<DayCycleManager>.IsExist)
        {
            parameters.TargetEntity.LastingEffectHolder.AddForDay(status, day);
            return;
        }

        if (NetworkSingleton<Floor.Underworld>.IsExist)
            parameters.TargetEntity.LastingEffectHolder.AddForCombat(status, day);
    }

    /// <summary>
    ///     항상 유지되는 상태효과
    /// </summary>
    [Server]
    public LastingEffects.LastingEffect AddStatus(StatusEffectParameters parameters)
    {
        // Checks immunity first, then rejects statuses that StatusEffect.Negative.HasStatus
        // reports while the target is invincible.
        if (parameters.TargetEntity.ImmuneStatusEffect.HasStatus(parameters.StatusEffect)) return null;
        if (parameters.TargetEntity.IsInvincible && StatusEffect.Negative.HasStatus(parameters.StatusEffect))
            return null;
        
        // The field, Spicy and Stomachache cases pass fixed numbers to their constructors instead
        // of StatusAmount, Negative yields null, and any status not listed throws
        // NotImplementedException.
        LastingEffects.LastingEffect lastingEffect = parameters.StatusEffect switch
        {
            StatusEffect.Fatigue => new LastingEffects.FatigueEffect(parameters.Attacker, parameters.Duration,
                parameters.StatusAmount),
            StatusEffect.Poison => new LastingEffects.PoisonStackEffect(parameters.Attacker, parameters.Duration),
            StatusEffect.Slow => new LastingEffects.SlowEffect(parameters.Attacker, parameters.Duration,
                parameters.StatusAmount),
            StatusEffect.Stun => new LastingEffects.StunEffect(parameters.Attacker, parameters.Duration),
            StatusEffect.Blind => new LastingEffects.BlindEffect(parameters.Attacker, parameters.Duration),
            StatusEffect.Burn => new LastingEffects.BurnStackEffect(parameters.Attacker, parameters.Duration),
            StatusEffect.Regeneration => new LastingEffects.RegenerationEffect(parameters.Attacker, parameters.Duration,
                parameters.StatusAmount),
            StatusEffect.Confuse => new LastingEffects.ConfuseEffect(parameters.Attacker, parameters.Duration),
            StatusEffect.Swiftness => new LastingEffects.SwiftnessEffect(parameters.Attacker, parameters.Duration,
                parameters.StatusAmount),
            StatusEffect.Haste => new LastingEffects.HasteEffect(parameters.Attacker, parameters.Duration,
                parameters.StatusAmount),
            StatusEffect.Strength => new LastingEffects.StrengthEffect(parameters.Attacker, parameters.Duration,
                parameters.StatusAmount),
            StatusEffect.Vulnerable => new LastingEffects.VulnerableEffect(parameters.Attacker, parameters.Duration,
                parameters.StatusAmount),
            StatusEffect.Critical => new LastingEffects.CriticalEffect(parameters.Attacker, parameters.Duration,
                parameters.StatusAmount),
            StatusEffect.Cleanse => new LastingEffects.CleanseEffect(parameters.Attacker, parameters.Duration),
            StatusEffect.Invincible => new LastingEffects.InvincibleEffect(parameters.Attacker, parameters.Duration),
            StatusEffect.Lucky => new LastingEffects.LuckyEffect(parameters.Attacker, parameters.Duration,
                parameters.StatusAmount),
            StatusEffect.BioticFieldEffect => new LastingEffects.BioticFieldEffect(parameters.Attacker,
                parameters.Duration, 1.1f, 5f, 3f),
            StatusEffect.AdrenalineFieldEffect => new LastingEffects.AdrenalineFieldEffect(parameters.Attacker,
                parameters.Duration, 1.1f, 2f, 3f),
            StatusEffect.SpicyEffect => new LastingEffects.SpicyEffect(parameters.Attacker, parameters.Duration,
            2.5f, 10f),
            StatusEffect.StomachacheEffect => new LastingEffects.StomachacheEffect(parameters.Attacker, parameters.Duration,
                16f, 3f),
            StatusEffect.MindControlEffect => new LastingEffects.MindControlEffect(parameters.Attacker,
                parameters.Duration),
            StatusEffect.Negative => null,
            _ => throw new NotImplementedException()
        };

        if (lastingEffect == null) return null;

        // The new effect is always added to the holder; only the history entry decides which
        // recorded effect gets refreshed.
        parameters.TargetEntity.LastingEffectHolder.Add(lastingEffect);
        if (_appliedEntities.TryGetValue(parameters.TargetEntity, out var value))
        {
            // For a repeat target, the stored effect and not the new one is kept, its time is
            // reset to now, and UpdateEffect is called on it.
            _appliedEntities[parameters.TargetEntity] = (value.Item1, Time.time);
            value.Item1.UpdateEffect();
        }
        else
        {
            _appliedEntities.Add(parameters.TargetEntity, (lastingEffect, Time.time));
            // Only the first application starts a cleanup task; later ones lengthen its wait by
            // moving appliedTime forward.
            RemoveHistoryAsync(parameters.TargetEntity, lastingEffect).Forget();
        }
        return lastingEffect;
    }

    private async UniTaskVoid RemoveHistoryAsync(LivingEntity targetEntity, LastingEffects.LastingEffect lastingEffect)
    {
        // Polled once per frame; it ends when the target's entry is gone, as after Clear, or when
        // Duration seconds have passed since the last application. Example: Duration 5 applied at
        // 10 and again at 13 ends at 18.
        await UniTask.WaitUntil(() =>
        {
            if (_appliedEntities.TryGetValue(targetEntity, out var value)) return Time.time - value.appliedTime >= lastingEffect.Duration;
            return true;
        });

        _appliedEntities.Remove(targetEntity);
    }

    public void AddPotionStatusInRange(BuffHandle potionItem, Transform buffStartPos, LivingEntity attacker, int day = -1)
    {
        foreach (var entity in EntityManager.Instance.GetEntitiesByType(potionItem.AreaApplyTargetType))
        {
            if (entity is not LivingEntity livingEntity) continue;

            var distance = Vector3.Distance(buffStartPos.position, livingEntity.transform.position);
            if (distance > potionItem.AreaApplyRadius) continue;

            // Each StatusEffect value except None and All is tested against the potion's flags, so
            // one potion can apply several effects; amounts missing from AreaApplyStatusAmount
            // default to 0.
            foreach (StatusEffect statusEffect in Enum.GetValues(typeof(StatusEffect)))
            {
                if (statusEffect == StatusEffect.None) continue;
                if (statusEffect is StatusEffect.All) continue;
                if (!potionItem.AreaApplyStatusEffect.HasFlagNonAlloc(statusEffect)) continue;

                // A positive day gives an infinite Duration and registers the effect through
                // AddStatusForDay; otherwise the effect lasts AreaApplyTime seconds.
                if (day > 0)
                {
                    AddStatusForDay(new StatusEffectParameters
                    {
                        StatusEffect = statusEffect,
                        Duration = float.PositiveInfinity,
                        TargetEntity = livingEntity,
                        StatusAmount = potionItem.AreaApplyStatusAmount.ContainsKey(statusEffect)
                            ? potionItem.AreaApplyStatusAmount[statusEffect]
                            : 0f,
                        Attacker = attacker
                    }, day);
                    continue;
                }
                
                AddStatus(new StatusEffectParameters
                {
                    StatusEffect = statusEffect,
                    Duration = potionItem.AreaApplyTime,
                    TargetEntity = livingEntity,
                    StatusAmount = potionItem.AreaApplyStatusAmount.ContainsKey(statusEffect)
                        ? potionItem.AreaApplyStatusAmount[statusEffect]
                        : 0f,
                    Attacker = attacker
                });
            }

            if (potionItem.AreaApplyEffectPrefab == null) throw new Exception("이게 왜 널이야?");
            // An empty prefab path means no visual; otherwise the effect is created with
            // AreaApplyTime as its delay argument.
            if (string.IsNullOrEmpty(potionItem.AreaApplyEffectPrefab.Path)) continue;

            _effectPrefab = potionItem.AreaApplyEffectPrefab.Value;
            BuffEffectPrefab(livingEntity, potionItem.AreaApplyEffectColor, potionItem.AreaApplyTime);
        }
    }

    private void BuffEffectPrefab(LivingEntity livingEntity, Color effectColor, float delay)
    {
        NetworkSingleton<EffectManager>.Instance.CreateEffect(_effectPrefab, livingEntity.transform.position,
            Quaternion.identity, effectColor, delay, livingEntity.gameObject);
    }

    public void Clear()
    {
        // Removes each entity's recorded effect from its holder, then empties the history, which
        // also lets pending cleanup tasks finish.
        foreach (var (livingEntity, state) in _appliedEntities)
            livingEntity.LastingEffectHolder.Remove(state.lastingEffect);
        _appliedEntities.Clear();
    }
}
