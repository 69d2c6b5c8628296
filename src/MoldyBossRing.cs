/*
 * Performs a server-side timed area strike for the Moldy boss. WarningAndDamage shows a circular
 * warning for the given duration, then has every client shake the camera and spawn the fall
 * effect. It then hits eligible players inside the area with the boss's attack, optionally
 * replacing that attack's damage.
 */
using System;
using System.Collections.Generic;
using Cysharp.Threading.Tasks;
using Mirror;
using UnityEngine;
using ZLinq;
using Scripts.Util.State;

public class MoldyBossRing : BossProductionSupporter
{
    [SerializeField] private float _floorAngle = 45f;
    private float YRatio => MathF.Abs(Mathf.Cos(_floorAngle * Mathf.Deg2Rad));
    [SerializeField] private float _range;
    [SerializeField] private float _overrideDamage = -1f;
    [SerializeField] private Transform _damageArea;
    [SerializeField] private GameObject _fallEffectPrefab;
    
    public void WarningAndDamage(float duration)
    {
        WarningAndDamageAsync(duration).Forget();
    }

    private async UniTask WarningAndDamageAsync(float duration)
    {
        // Only the server resolves the strike. Clients and an unbound ring return at once, and
        // clients see the strike only through RpcSpawnEffect.
        if (BossBase == null || !NetworkServer.active)
        {
            return;
        }
        NetworkSingleton<WarningRangeManager>.Instance.GetWarningRange(
            WarningType.Circle, _damageArea.position, _damageArea.position,
            duration, _range); // 범위 표시
        await UniTask.WaitForSeconds(duration); // 피해 텀 동안 대기
        
        RpcSpawnEffect();
        // The effect RPC is sent before targets are checked. The hide-requester rule below means a
        // player hidden only by a BossRing is still hit, while one hidden only by another object
        // is skipped.
        foreach (Entity j in EntityManager.GetAttackTargetsInRange(EntityType.Player, _range,
                     _damageArea.position, YRatio))
        {
            // j가 LivingEntity가 아니면
            if (j is not LivingEntity target)
            {
                continue;
            }
            Dictionary<object, State.Requester> requesters = target.IsHide.GetRequesters();
            // Not hidden, or hidden by a BossRing or DeadProductionDirector requester
            if (requesters.Count == 0 || !requesters.AsValueEnumerable().All(requester => requester.Key is not (DeadProductionDirector or BossRing)))
            {
                // Rolling players avoid the strike; invincibility is not checked here.
                if (target is Player targetPlayer && targetPlayer.IsRolling)
                {
                    continue;
                }

                Vector2 damageDir = (target.CenterPos - (Vector2)_damageArea.position).normalized;
                AttackEvent attackEvent = this.BossBase.GetAttackEvent(damageDir).Build();
                // A negative _overrideDamage, such as the default −1, keeps the damage the boss
                // built. A value of 0 or more replaces it, so 0 lands a hit with no damage.
                if (_overrideDamage >= 0)
                {
                    attackEvent.damage = _overrideDamage;
                }
                target.TakeDamage(attackEvent);
            }
        }
    }
    
    [ClientRpc]
    private void RpcSpawnEffect()
    {
        MonoSingleton<ShakeCamera>.Instance.GoShake(10, 1f);
        NetworkSingleton<EffectManager>.Instance.CreateEffect(_fallEffectPrefab, _damageArea.position);
    }
}
