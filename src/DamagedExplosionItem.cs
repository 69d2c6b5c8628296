/*
 * Makes an item explode through its ExplosionHandle when it is destroyed, and, on the server, when
 * explosion damage hits it while chain explosions are enabled. A flag allows one explosion per
 * spawn and is cleared in OnSpawned. A blast caused by explosion damage waits 0.1 seconds, a wait
 * cancelled if this object is destroyed.
 */
using System;
using Cysharp.Threading.Tasks;
using Mirror;
using UnityEngine;

public class DamagedExplosionItem : DamagedItemEvent {
    [SerializeField]
    private ExplosionHandle explosionHandle;

    private bool _isExplosion = false;
    
    protected override void OnDestroyed(AttackEvent atkEvent) {
        ExplosionAsync(atkEvent).Forget();
    }

    private async UniTask ExplosionAsync(AttackEvent atkEvent) {
        if (_isExplosion) {
            return;
        }
        // Set before the await, so a second call during the delay also returns early.
        _isExplosion = true;
        
        if (atkEvent.damageType.HasFlagNonAlloc(DamageType.Explosion)) {
            await UniTask.WaitForSeconds(0.1f, cancellationToken: destroyCancellationToken);
        }

        explosionHandle.CmdExplosion(Item, atkEvent.attacker);
    }
    
    protected override void TakeDamagePreProcessor(AttackEvent evt) {
        base.TakeDamagePreProcessor(evt);
        if(!NetworkServer.active) {
            return;
        }

        if (evt.damageType.HasFlagNonAlloc(DamageType.Explosion) && isCanChainExplosion) {
            OnDestroyed(evt);
        }
    }
    
    public override void OnSpawned() {
        base.OnSpawned();
        _isExplosion = false;
    }

    [SerializeField]
    private bool isCanChainExplosion = true;
}
