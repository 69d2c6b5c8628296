/*
 * A bullet that makes a single hit. Only the attacker's owning client applies it, skipping dead
 * targets and any already in DamagedTarget. After the attack, the bullet is handed back to the
 * bullet manager and deactivated.
 */
using Mirror;
using UnityEngine;

public class NoKnockBackBullet : Bullet
{
    protected override void OnCollision(IDamageTaker other)
    {
        if (!IsCreatedBullet)
        {
            return;
        }
        Entity that = other as Entity;
        if (attackEvent.attacker == that)
        {
            return;
        }

        if (that == null)
        {
            return;
        }
        
        if (!attackEvent.attacker.CanAttack(that))
        {
            return;
        }

        if (!attackEvent.attacker.isOwned)
        {
            return;
        }
        
        if (that is LivingEntity { IsDead: true })
        {
            return;
        }
        
        GameObject target = that.gameObject;
        foreach (GameObject damagedTarget in DamagedTarget)
        {
            if (damagedTarget == target)
            {
                return;
            }
        }

        if (target && target.activeSelf)
        {
            AttackThis(other);
        }

        DamagedTarget.Add(target);
        DamagedTarget.Clear();
        // The bullet ends after its first target, whatever its Life, even when the target's object
        // was inactive and took no attack.
        NetworkSingleton<BulletManager>.Instance.DestroyBullet(this);
        gameObject.SetActive(false);
    }
}
