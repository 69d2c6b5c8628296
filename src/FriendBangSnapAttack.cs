/*
 * Makes a friend blow itself up. On the server only, it creates an explosion at its center,
 * credited to the friend's owner, using its attack damage and the data's attack scale as the
 * range, then kills itself over the network.
 */
using Friends;
using Mirror;
using UnityEngine;

public class FriendBangSnapAttack : BangSnapAttack
{
    private AttackFriend _attackFriend;

    protected override void Awake()
    {
        base.Awake();
        _attackFriend = GetComponent<AttackFriend>();
    }

    protected override void OnAttack(Vector2 direction)
    {
        if (!NetworkServer.active)
            return;
        NetworkSingleton<ExplosionManager>.Instance.CreateExplosion(
            _attackFriend.Owner,
            CurrentEntity.CenterPos,
            CurrentEntity.Stat.AttackDamage.Value,
            range: Data.AttackScale,
            targetType: CurrentEntity.AttackTargets,
            explosionType: ExplosionType.None);
        CurrentEntity.RpcOnDead();
    }
}
