/*
 * Heals living entities and spawns a heal effect on each one. Two overloads heal a percentage of
 * each target's max health using a BuffHandle's area settings; a third heals a flat amount with no
 * healer. The prefab is stored in a shared field that each heal writes before the private effect
 * helpers read it.
 */
using Data;
using Items;
using Mirror;
using UnityEngine;

public class HealHandle : NetworkBehaviour
{
    /// <summary>
    /// Shared between the public Heal methods and the effect helpers, so it must be assigned before
    /// CreateHealEffect is called.
    /// </summary>
    private GameObject healEffectPrefab;

    public void Heal(BuffHandle potionItem, Entity healTarget, Entity healer)
    {
        // Targets that are not living entities are ignored, and no effect is spawned for them.
        if(healTarget is not LivingEntity targetLivingEntity)
            return;
        // Percentage heal: with MaxHealth 200 and AreaHealAmount 25, HealAmount is 200 * 25 / 100
        // = 50.
        targetLivingEntity.TakeHeal(new HealEvent
        {
            HealAmount = targetLivingEntity.Stat.MaxHealth.Value * potionItem.AreaHealAmount / 100f,
            Healer = healer
        });
        healEffectPrefab = potionItem.AreaApplyEffectPrefab;
        CreateHealEffect(targetLivingEntity);
    }

    public void Heal(BuffHandle potionItem, Transform healStartPos, Entity healer)
    {
        var entityManager = EntityManager.Instance;
        var entities = entityManager.GetEntitiesByType(potionItem.AreaApplyTargetType);
        
        foreach (var entity in entities)
        {
            if (entity is not LivingEntity livingEntity)
                continue;
            // The radius check is inclusive, so an entity exactly AreaApplyRadius away is healed.
            if (!(Vector3.Distance(healStartPos.position, livingEntity.transform.position) <=
                  potionItem.AreaApplyRadius)) continue;
            livingEntity.TakeHeal(new HealEvent
            {
                HealAmount = livingEntity.Stat.MaxHealth.Value * potionItem.AreaHealAmount / 100f,
                Healer = healer
            });
            healEffectPrefab = potionItem.AreaApplyEffectPrefab;
            CreateHealEffect(livingEntity);
        }
    }
    
    public void Heal(float healAmount, Transform healStartPos, float healRadius, EntityType healTargetType, GameObject healEffectPrefab)
    {
        var entityManager = EntityManager.Instance;
        var entities = entityManager.GetEntitiesByType(healTargetType);
        // Assigned before the loop because the positional effect helper reads this field rather
        // than taking the prefab as a parameter.
        this.healEffectPrefab = healEffectPrefab;

        foreach (var entity in entities)
        {
            if (entity is not LivingEntity livingEntity)
                continue;
            if (!(Vector3.Distance(healStartPos.position, livingEntity.transform.position) <=
                  healRadius)) continue;
            livingEntity.TakeHeal(new HealEvent
            {
                HealAmount = healAmount,
                Healer = null
            });
            // Here the effect spawns at the heal origin, not at the target, though it is still
            // tied to the target's game object.
            CreateHealEffect(livingEntity, healStartPos);
        }
    }
    
    private void CreateHealEffect(LivingEntity livingEntity)
    {
        // A missing prefab skips the effect, while the heal itself has already been applied.
        if(healEffectPrefab == null)
            return;
        EffectManager.Instance.CreateEffect(
            healEffectPrefab,
            livingEntity.transform.position,
            Quaternion.identity,
            default,
            -1,
            livingEntity.gameObject);
    }
    
    private void CreateHealEffect(LivingEntity livingEntity, Transform effectPos)
    {
        EffectManager.Instance.CreateEffect(
            healEffectPrefab,
            effectPos.position,
            Quaternion.identity,
            default,
            -1,
            livingEntity.gameObject);
    }
}
