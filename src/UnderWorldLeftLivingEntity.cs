/*
 * A living entity whose death RPC resets server-side death tracking, clears its local lasting
 * effects, reports the kill when a last attack exists and then runs its OnDisable logic. On the
 * server, spawning also registers it with the Underworld.
 */
using Floor;
using Mirror;
using UnityEngine;

[RequireComponent(typeof(LivingEntityShield))]
[RequireComponent(typeof(ScaleController))]
public class UnderWorldLeftLivingEntity : LivingEntity
{
    [ClientRpc]
    public override void RpcOnDead()
    {
        // This branch is true only on a host, where the client RPC also runs on the server.
        if (NetworkServer.active)
        {
            DeathTimeoutCts?.Cancel();
            DeathTimeoutCts = null;
            DeadProcessingStarted = false;
        }

        LastingEffectHolder.ClearLocal();

        if (LastAttackEvent != null)
        {
            OnClientDeadEvent?.Invoke(LastAttackEvent);
            NetworkSingleton<LivingEntityManager>.Instance.Kill(LastAttackEvent);
        }

        OnDisable();
    }

    public override void OnSpawned()
    {
        base.OnSpawned();

        if (NetworkServer.active)
        {
            NetworkSingleton<Underworld>.Instance.RegisterNetworkObject(GetComponent<NetworkIdentity>());
        }
    }
}
