/*
 * A snowball that picks a random sprite on spawn. Each hit on a living target deals damage, uses
 * one Life and adds 2.1 freezing stacks; the bullet is destroyed when Life reaches zero.
 */
using Mirror;
using UnityEngine;

public class SnowballBullet : Bullet
{
    // 선택 가능한 스프라이트 변형 배열
    [SerializeField]
    private Sprite[] spriteVariants;

    public override void OnSpawned()
    {
        base.OnSpawned();
        // 생성될 때 랜덤으로 스프라이트 선택
        if (spriteVariants.Length > 0)
        {
            // The int overload excludes the upper bound, so every index is valid.
            int randomIndex = Random.Range(0, spriteVariants.Length);
            BulletSpriteRenderer.sprite = spriteVariants[randomIndex];
        }
    }

    protected override void OnCollision(IDamageTaker other)
    {
        if (!IsCreatedBullet)
        {
            return;
        }

        Entity target = other as Entity;

        // Hits are skipped on the attacker itself, on non-entities, when there is no attacker, on
        // targets the attacker may not hit, and on non-living or dead targets.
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

        if (target is not LivingEntity targetLivingEntity)
        {
            return;
        }

        if (targetLivingEntity.IsDead)
        {
            return;
        }

        AttackThis(other);

        Life--;

        BulletHitTrigger();

        // Frozen effect
        if (!targetLivingEntity.LastingEffectHolder.HasEffect<LastingEffects.FreezeEffect>() &&
            !targetLivingEntity.LastingEffectHolder.HasEffect<LastingEffects.FreezingEffect>())
        {
            var effect = new LastingEffects.FreezingEffect(attackEvent.attacker);
            targetLivingEntity.LastingEffectHolder.Add(effect);
        }

        var freezingEffect = targetLivingEntity.LastingEffectHolder.GetEffect<LastingEffects.FreezingEffect>();

        if (freezingEffect != null)
        {
            // Each hit adds 2.1 stacks, and the total is sent out through the RPC.
            freezingEffect.CurrentStack.Value += 2.1f;

            targetLivingEntity.LastingEffectHolder
                              .RpcSyncFreezingStack(freezingEffect.CurrentStack.Value);
        }

        if (Life <= 0)
        {
            DestroyBullet();
        }
    }
}
