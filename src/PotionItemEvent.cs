/*
 * Applies a potion to the eater. On eat, the holder's Player component receives a percentage heal,
 * a timed stat buff and status effects, each only when its flag is set in ApplyBuffType, and the
 * server then tells clients to show the drink effect following the player's feet. Data is assigned
 * from outside, and nothing here loads it.
 */
using System;
using System.Collections.Generic;
using Data;
using CyvaVan.Data;
using Mirror;
using UnityEngine;
using ZLinq;

public class PotionItemEvent : ItemEventBehaviour, IWithData<Data.BuffHandle>
{
    private StatHandle _statHandle;
    private StatusHandle _statusHandle;
    public Data.BuffHandle Data { get; set; }

    protected override void Awake()
    {
        base.Awake();
        _statHandle = GetComponent<StatHandle>();
        _statusHandle = GetComponent<StatusHandle>();
    }

    private void EatPotion(Player player)
    {
        // A holder without a Player component gets nothing.
        if (!player)
            return;
        if (Data.ApplyBuffType.HasFlagNonAlloc(BuffType.Heal))
        {
            // The heal is a percentage of max health, so 200 max health and an ApplyHealAmount of
            // 25 heal 50.
            player.TakeHeal(new HealEvent(player, player.Stat.MaxHealth.Value * Data.ApplyHealAmount / 100));
        }

        if (Data.ApplyBuffType.HasFlagNonAlloc(BuffType.Stat))
        {
            _statHandle.AddBuff(Data.ApplyStats, Data.ApplyTime, player);
        }

        if (Data.ApplyBuffType.HasFlagNonAlloc(BuffType.Status))
        {
            foreach (StatusEffect statusEffect in Enum.GetValues(typeof(StatusEffect)))
            {
                // None and All are skipped, and every other value is tested against
                // ApplyStatusEffect separately.
                if(statusEffect == StatusEffect.None || statusEffect == StatusEffect.All)
                    continue;
                if (Data.ApplyStatusEffect.HasFlagNonAlloc(statusEffect))
                {
                    // A positive ApplyTime gives a timed status; zero or negative gives an
                    // infinite duration with the absolute value passed as an integer, so -2 gives
                    // 2.
                    if (Data.ApplyTime > 0)
                    {
                        _statusHandle.AddStatus(new StatusHandle.StatusEffectParameters()
                        {
                            StatusEffect = statusEffect,
                            Duration = Data.ApplyTime,
                            TargetEntity = player,
                            StatusAmount = Data.ApplyStatusAmount.GetValueOrDefault(statusEffect, 0f),
                            Attacker = player
                        });
                    }
                    else
                    {
                        _statusHandle.AddStatusForDay(new StatusHandle.StatusEffectParameters()
                        {
                            StatusEffect = statusEffect,
                            Duration = float.PositiveInfinity,
                            TargetEntity = player,
                            StatusAmount = Data.ApplyStatusAmount.GetValueOrDefault(statusEffect, 0f),
                            Attacker = player
                        }, (int)Mathf.Abs(Data.ApplyTime));
                    }
                }
            }
        }

        // The effect RPC is skipped when the prefab path is blank or the prefab does not load.
        if (string.IsNullOrWhiteSpace(Data.ApplyEffectPrefab.Path))
            return;

        if (!Data.ApplyEffectPrefab.Value)
            return;
        // Only the server broadcasts the effect, while the buffs above are applied wherever OnEat
        // runs.
        if (NetworkServer.active)
        {
            RpcPotionEffectPrefab(player);
        }
    }

    protected override void OnEat(object sender, ItemEventArgs e)
    {
        base.OnEat(sender, e);
        if (e.Item.Holder == null)
            return;
        var player = e.Item.Holder.GetComponent<Player>();
        EatPotion(player);
    
    }
    
    [ClientRpc]
    private void RpcPotionEffectPrefab(Player player)
    {
        var position = player.transform.position;
        var effect = EffectManager.Instance.CreateEffect(Data.ApplyEffectPrefab.Value, position , Quaternion.identity, Data.ApplyEffectColor, followTarget:player.PlayerFootTransform.gameObject);
    }
}
