/*
 * Makes the holding player pay health for an execution ability. On hold it shows one of three
 * random speech lines, adds an attack preprocessor to the player and starts a damage loop that
 * takes 1 health per second while health stays above 2. On release it cancels that loop and
 * removes the preprocessor. The preprocessor only marks hits on monsters as executions. It turns a
 * hit on another team's target below 10% health into a kill, and it flags any hit that would be
 * lethal anyway. Both cases play an effect on every client.
 */
using System.Threading;
using _02.Scripts.Entity.Item;
using Cysharp.Threading.Tasks;
using CyvaVan.Util.Preset;
using Mirror;
using UnityEngine;

public class DevilExecutionItem : ItemEventBehaviour
{
    private CancellationTokenSource _damageCts;
    protected override void OnHold(object sender, ItemEventArgs e)
    {
        base.OnHold(sender, e);
        if(e.ItemHolder == null) return;
        if(e.ItemHolder.CurrentEntity is not Player player) return;
        // The integer Random.Range excludes its upper bound, so this yields 0, 1 or 2 and picks
        // one of three localized keys.
        int randomSay = Random.Range(0, 3);
        NetworkSingleton<NPCTextManager>.Instance.CreateNPCText(player.transform.position, new LanguageNetworkString($"Script_DevilWeaponHold{randomSay}"));
        
        player.AttackPreProcessor.AddPreProcessor(OnAttackPreProcess, true);
        // Linking to destroyCancellationToken also ends the loop if the item is destroyed while
        // still held.
        _damageCts = CancellationTokenSource.CreateLinkedTokenSource(destroyCancellationToken);
        DamageTickAsync(player, _damageCts.Token).Forget();
    }
    
    protected override void OnUnHold(object sender, ItemEventArgs e)
    {
        base.OnUnHold(sender, e);
        // Cancelling ends the pending delay in DamageTickAsync, and nulling the field makes a
        // repeated release do nothing.
        _damageCts?.Cancel();
        _damageCts?.Dispose();
        _damageCts = null;
        if(e.ItemHolder == null) return;
        if(e.ItemHolder.CurrentEntity is not Player player) return;
        player.AttackPreProcessor.RemovePreProcessor(OnAttackPreProcess);
    }
    [Server]
    private async UniTaskVoid DamageTickAsync(LivingEntity holder, CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            // DeltaTime delay counts scaled time, so slowed or paused time slows or pauses the
            // drain.
            await UniTask.Delay(1000, DelayType.DeltaTime, cancellationToken: ct);
            if (ct.IsCancellationRequested || holder == null || holder.IsDead) break;
            // The drain stops short of killing: at 3 health one tick leaves 2, and no tick lands
            // below that; IgnoreInvincible lets ticks pass invincibility.
            if(holder.Health > 2){
                holder.TakeDamage(new AttackEvent()
                {
                    damage = 1, attacker = holder,
                    damageType = DamageType.Melee | DamageType.IgnoreInvincible
                });
            }
        }
    }
    
    private void OnAttackPreProcess(AttackEvent attackEvent)
    {
        if(attackEvent.target is not LivingEntity livingEntity) return;
        if(!attackEvent.target.EntityType.HasAnyFlag(EntityType.Monster)) return;
        
        // With MaxHealth 200 the threshold is 20, so a target at 19 health from another team
        // qualifies but one at 20 does not.
        if (livingEntity.Health < livingEntity.Stat.MaxHealth.Value * 0.1 && livingEntity.Team != attackEvent.attacker.Team)
        {
            // The oversized damage guarantees the kill, and ignoreText hides the huge number.
            attackEvent.damage = 9999999;
            attackEvent.ignoreText = true;
            attackEvent.damageType |= DamageType.Execution;
            // The second argument is the vertical offset from the centre to the transform
            // position, used by the RPC as the effect scale.
            RpcCreateEffect(livingEntity.CenterPos, livingEntity.transform.position.y - livingEntity.CenterPos.y);
            return;
        }
        // Otherwise the damage is left unchanged and only lethal hits get the flag, e.g. health 5
        // taking 5 damage.
        if (livingEntity.Health - attackEvent.damage <= 0)
        {
            attackEvent.damageType |= DamageType.Execution;
            RpcCreateEffect(livingEntity.CenterPos, livingEntity.transform.position.y - livingEntity.CenterPos.y);
        }
    }
    [ClientRpc]
    private void RpcCreateEffect(Vector3 position, float scale)
    {
        // Runs on each client, which spawns its own copy of the effect.
        NetworkSingleton<EffectManager>.Instance.CreateEffect(PreloadedAssets.ExecuteEffect, position).transform.localScale = Vector3.one * scale;
    }
}
