/*
 * Supports a snake boss encounter. Binding the boss turns off its curse and points a Cinemachine
 * camera at it. Once the boss's entity finishes initializing, the server starts a curse, follows
 * the cursed player with the camera and tells clients to do the same.
 */
using Mirror;
using Unity.Cinemachine;
using UnityEngine;

public class SnakeBossRing : BossProductionSupporter
{   
    [SerializeField] private Unity.Cinemachine.CinemachineCamera _cinemachineCamera;
    private SnakeBoss _snakeBoss;

    public override void SetBossBase(BossBase bossBase)
    {
        base.SetBossBase(bossBase);
        // Throws unless the given boss is a SnakeBoss.
        _snakeBoss = bossBase as SnakeBoss ?? throw new System.Exception("SnakeBossRing SetBossBase Failed");
        _snakeBoss.CanCurse = false;
        _cinemachineCamera.Follow = _snakeBoss.transform;
    }

    public void OnLivingEntityInitialized()
    {
        if (!NetworkServer.active)
        { 
            return;
        }

        // Unsubscribes so the curse starts only once.
        _snakeBoss.CurrentEntity.OnLivingEntityInitialized -= OnLivingEntityInitialized;

        _snakeBoss.CanCurse = false;
        var target = _snakeBoss.StartCurse();
        _cinemachineCamera.Follow = target.transform;

        RpcSetCurseTarget(target);
    }

    [ClientRpc]
    private void RpcSetCurseTarget(Player target)
    {
        // A host already set Follow in OnLivingEntityInitialized, so only pure clients apply it
        // here.
        if(NetworkServer.active)
        {
            return;
        }

        _cinemachineCamera.Follow = target.transform;
    }
}
