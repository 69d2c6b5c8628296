/*
 * On the server, every spreadDelay seconds, finds entities around the item's sprite and gives each
 * living one a burn stack effect lasting fireTimeLeft. It remembers the last effect it gave each
 * entity, so an effect that is still held is not stacked again.
 */
using System;
using System.Collections.Generic;
using LastingEffects;
using Mirror;
using UnityEngine;

public class FireSpreadItem : MonoBehaviour
{
    [SerializeField]
    private float spreadDelay = 1f;
    [SerializeField]
    private float fireTimeLeft = 5f;

    private Item _item;
    private float _timer;
    private readonly Dictionary<LivingEntity, BurnStackEffect> _burnEffects = new Dictionary<LivingEntity, BurnStackEffect>();

    protected void Awake()
    {
        _item = GetComponent<Item>();
        _timer = spreadDelay;
    }

    private void Update()
    {
        // Only the server applies burns; clients skip the whole update.
        if (!NetworkServer.active)
        {
            return;
        }

        // The timer counts down first, so the first check runs spreadDelay seconds after Awake and
        // then once per delay.
        if (_timer > 0f)
        {
            _timer -= Time.deltaTime;
            return;
        }

        _timer = spreadDelay;

        // The search radius is the item's collision range plus 0.2.
        var targets = EntityManager.GetAttackTargetsInRange(EntityType.All, _item.Data.Interaction.CollisionRange + 0.2f, _item.itemSpriteTransform.position, 0.64f, false);

        foreach (var entity in targets)
        {
            if (entity is LivingEntity livingEntity)
            {
                // The effect this item last gave to this entity is checked, so an entity holding
                // an effect from this item does not get another one.
                if (_burnEffects.TryGetValue(livingEntity, out var existingEffect) && livingEntity.LastingEffectHolder.Contains(existingEffect))
                {
                    continue;
                }

                var burnEffect = new BurnStackEffect(livingEntity, fireTimeLeft);
                // Overwrites the remembered effect, so only the latest effect per entity is
                // checked.
                _burnEffects[livingEntity] = burnEffect;
                livingEntity.LastingEffectHolder.Add(burnEffect);
            }
        }
    }
}
