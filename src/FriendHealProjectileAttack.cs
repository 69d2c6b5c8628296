/*
 * Aims the friend's projectile at its owner's center, ignoring the direction.
 */
using Attacks;
using UnityEngine;

public class FriendHealProjectileAttack : FriendProjectileAttack
{
    protected override Vector2 GetTargetPos(Vector2 direction)
    {
        return AttackFriend.Owner.CenterPos;
    }
}
