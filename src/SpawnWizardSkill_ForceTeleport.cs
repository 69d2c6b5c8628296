/*
 * Runs a boss attack that marks the target's spot and a second random spot, waits, damages the
 * first spot, and moves grounded entities hit by the attack to the second. AttackAsync stores
 * _randomPos before the damage call, and OnEntityCollision reads that field, so the destination is
 * whichever point the latest attack chose. The move goes through a server command that re-checks
 * eligibility, then a client RPC that sets the position on each client.
 */
using System.Threading;
using Cysharp.Threading.Tasks;
using DataCenter;
using Mirror;
using UnityEngine;
using Random = UnityEngine.Random;

public class SpawnWizardSkill_ForceTeleport : SpawnWizardSkill_MagicJean
{
    [SerializeField]
    private float _waitTime = 0.3f;
    Vector2 _randomPos;

    protected override void Awake()
    {
        base.Awake();
    }

    protected override async UniTask AttackAsync(CancellationToken cancellationToken)
    {
        Vector3 pos = Target.transform.position;
        // Angle from up to the direction pointing from the target back to the world origin; the 90
        // added below turns it sideways.
        float angle = Vector2.SignedAngle(Vector2.up, Vector2.zero - (Vector2)pos);
        // A negative distance flips the point to the other side of the world origin, not of the
        // boss.
        _randomPos = GetPositionByAngle(Random.Range(-8f, 8f), angle + 90 + Random.Range(-50f, 50f));

        SpawnMagicJean(pos, SkillRange * 2, _waitTime);
        SpawnMagicJean(_randomPos, SkillRange * 2, _waitTime);

        await UniTask.WaitForSeconds(_waitTime + 0.07f, cancellationToken: cancellationToken);
        RpcAttackInRangePosition(SkillRange, pos, 0.766f, false, DamageType.Melee);
        StopSkill();
    }

    protected override void OnEntityCollision(Entity target)
    {
        if (!CanTeleport(target)) return;
        Teleport(target, _randomPos);
    }

    private bool CanTeleport(Entity target)
    {
        if (target == null) return false;
        if (target is LivingEntity livingEntity)
        {
            if (livingEntity.IsDead || !livingEntity.IsGroundedEntity)
            {
                return false;
            }
            if (livingEntity is Player p)
            {
                if(!p.Item.IsGrounded)
                {
                    return false;
                }
            }
        }
        return true;
    }

    [Command(requiresAuthority = false)]
    void Teleport(Entity target, Vector2 pos)
    {
        if (!CanTeleport(target)) return;
        // The server sends its own stored _randomPos rather than the pos argument.
        RpcTeleport(target, _randomPos);
    }

    [ClientRpc]
    void RpcTeleport(Entity target, Vector2 pos)
    {
        var networkTransformBase = target.GetComponent<NetworkTransformBase>();
        // Clearing the snapshot buffers afterwards stops positions from before the jump being
        // interpolated back onto the entity.
        target.transform.position = pos;
        if (networkTransformBase != null)
        {
            networkTransformBase.serverSnapshots.Clear();
            networkTransformBase.clientSnapshots.Clear();
        }
    }

    public override void OnAttackEnd()
    {
        base.OnAttackEnd();
    }

    protected Vector2 GetPositionByAngle(float distance, float angleInDegrees)
    {
        float angleInRadians = angleInDegrees * Mathf.PI / 180f;

        // Halving the vertical part puts points on an ellipse: distance 4 gives (4, 0) at 0
        // degrees and (0, 2) at 90.
        Vector2 direction = new Vector2(Mathf.Cos(angleInRadians), Mathf.Sin(angleInRadians)/2);

        return distance * direction;
    }
}
