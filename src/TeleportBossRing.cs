/*
 * Runs a ring-shaped boss attack on the server: it shows a circular warning at the damage area and
 * waits the given duration. It then has every client shake the camera and spawn a fall effect, and
 * damages players in range without any set knockback strength.
 */
using System.Linq;
using Cysharp.Threading.Tasks;
using UnityEngine;
using Mirror;

public class TeleportBossRing : BossProductionSupporter
{
    [SerializeField] private float _range;
    [SerializeField] private Transform _damageArea;
    [SerializeField] private GameObject _fallEffectPrefab;
    [SerializeField] private float _floorAngle = 45;
    private float YRatio => Mathf.Abs(Mathf.Cos(_floorAngle * Mathf.Deg2Rad));

    public void WarningAndDamage(float duration) => WarningAndDamageAsync(duration).Forget();

    private async UniTask WarningAndDamageAsync(float duration)
    {
        // Only the server resolves the attack, and clients receive the result through the RPC
        // below.
        if(BossBase == null || !NetworkServer.active)
        {
            return;
        }

        NetworkSingleton<WarningRangeManager>.Instance.GetWarningRange(WarningType.Circle, _damageArea.position, _damageArea.position, duration, _range);

        // The wait is cancelled if this object is destroyed, so no effect or damage follows.
        await UniTask.WaitForSeconds(duration, cancellationToken: this.GetCancellationTokenOnDestroy());

        RpcSpawnEffect();
        var targets = EntityManager.GetAttackTargetsInRange(EntityType.Player, _range, _damageArea.position, YRatio);

        foreach (var target in targets)
        {
            if(target is LivingEntity livingEntity)
            {
                var requesters = livingEntity.IsHide.GetRequesters();

                // Hidden players are skipped unless one of their hide requests comes from a
                // DeadProductionDirector or a BossRing.
                if(requesters.Count != 0)
                {
                    if(requesters.All(requester => requester.Key is not DeadProductionDirector && requester.Key is not BossRing))
                    {
                        continue;
                    }
                }

                if(livingEntity.IsInvincible)
                {
                    continue;
                }

                var dir = (livingEntity.CenterPos - (Vector2)_damageArea.position).normalized;

                // Damage uses the boss's attack event, with its direction pointing from the ring
                // centre to the player.
                livingEntity.TakeDamage(BossBase.GetAttackEvent(dir, 1).Build());
            }
        }
    }

    [ClientRpc]
    private void RpcSpawnEffect()
    {
        MonoSingleton<ShakeCamera>.Instance.GoShake(3f, 0.5f);
        NetworkSingleton<EffectManager>.Instance.CreateEffect(_fallEffectPrefab, _damageArea.position);
    }
}
