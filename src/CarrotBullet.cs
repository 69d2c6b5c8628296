/*
 * Damages a living target that the attacker can attack, spends one Life per hit and is destroyed
 * at zero Life. Against a player carrying a FreezeEffect, it also removes that effect and any
 * FreezingEffect, then hits the player with an extra attack.
 */
using LastingEffects;
using UnityEngine;

public class CarrotBullet : Bullet
{
    protected override void OnCollision(IDamageTaker other)
    {
        if (!IsCreatedBullet)
        {
            return;
        }

        Entity target = other as Entity;
        if (attackEvent.attacker == target)
        {
            return;
        }

        if (target == null)
        {
            return;
        }

        if (attackEvent.attacker == null)
        {
            return;
        }

        if (!attackEvent.attacker.CanAttack(target))
        {
            return;
        }

        if (target is not LivingEntity livingEntity)
        {
            return;
        }

        if (livingEntity.IsDead)
        {
            return;
        }

        AttackThis(other);
        Life--;
        BulletHitTrigger();
        if (livingEntity is Player p)
        {
            FreezeEffect originalFreezeEffect = p.LastingEffectHolder.GetEffect<FreezeEffect>();
            if (originalFreezeEffect != null)
            {
                FreezingEffect freezingEffect = p.LastingEffectHolder.GetEffect<FreezingEffect>();
                if (freezingEffect != null)
                {
                    p.LastingEffectHolder.Remove(freezingEffect);
                }
                p.LastingEffectHolder.Remove(originalFreezeEffect);
                // The extra attack is the health above floor(30% of max health). At 80 health and
                // 100 max, realDamage is min(80, 30) = 30 and the player is attacked for 50; at 30
                // health or less nothing more is sent. The player is named as the attacker.
                float health = p.Health;
                float maxHealth = p.Stat.MaxHealth.Value;
                float realDamage = Mathf.Min(health, (int)(maxHealth * 0.3f));
                float otherDamage = health - realDamage;
                if (otherDamage > 0)
                {
                    p.TakeDamage(new AttackEventBuilder(livingEntity, otherDamage).Build());
                }
            }
        }
        
        if (Life <= 0)
        {
            DestroyBullet();
        }
    }
}
