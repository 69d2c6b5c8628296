/*
 * Ring supporter for the bomber boss that points every child Cinemachine camera at the boss and
 * teleports the boss between destructible pillars. The server picks a random pillar position and
 * sends it by ClientRpc, so each client moves the boss to the same spot and can mark that pillar
 * as popped.
 */
using Mirror;
using Prototype.Boss.BomberBoss;
using Unity.Cinemachine;
using UnityEngine;

public class BomberBossRing : BossProductionSupporter
{
    private BomberBoss _bomberBoss;
    private DestructibleBomberPillar _currentPillar;

    public override void SetBossBase(BossBase bossBase)
    {
        base.SetBossBase(bossBase);
        // Any other boss type leaves _bomberBoss null, so the move methods return early.
        if (bossBase is BomberBoss bomberBoss)
        {
            this.GetComponentsInChildren<Unity.Cinemachine.CinemachineCamera>(true)?.ForEach(x => x.Follow = bomberBoss.transform);
            _bomberBoss = bomberBoss;
        }
    }

    public void MoveToRandomPillarPosition(bool isPoop)
    {
        if (_bomberBoss == null)
        {
            return;
        }
        // Only the server picks the position, so all clients stay in agreement.
        if (!NetworkServer.active)
        {
            return;
        }

        Vector2Int position = _bomberBoss.Map.GetRandomDestructiblePillarPosition();
        RpcMoveToRandomPillarPosition(isPoop, position);
    }

    public void PoopPillar()
    {
        if (_currentPillar != null)
            _currentPillar.animator.SetBool(AnimatorHash.IsPopped, true);
    }

    public void DePoopPillar()
    {
        if (_currentPillar != null)
            _currentPillar.animator.SetBool(AnimatorHash.IsPopped, false);
    }

    [ClientRpc]
    public void RpcMoveToRandomPillarPosition(bool isPoop, Vector2Int targetPosition)
    {
        if (_bomberBoss == null)
        {
            return;
        }

        _currentPillar = _bomberBoss.MoveToMapPositionImmediately(targetPosition);
        if (isPoop)
        {
            PoopPillar();
        }
    }
}
