/*
 * Drives an item's rank particles, which emit from the item's own sprite or, while a player holds
 * it, from that player's weapon effect sprite. ApplyTo subscribes to holder changes, caches each
 * particle's base emission rate and local position, then retargets; every holder change re-picks
 * the sprite, reparents the particles and scales emission by the sprite's size. OnDespawned, also
 * run on destroy, unsubscribes, restores the cached rates, clears the caches and stops the
 * particles for pool reuse.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// 아이템 랜크 파타클 UI
/// </summary>
public class ItemRankEffect : MonoBehaviour, IPoolDespawn
{
    /// <summary>
    /// Entries may be null; every loop over them skips nulls.
    /// </summary>
    [SerializeField] private ParticleSystem[] particleSystems = Array.Empty<ParticleSystem>();

    private Item _item;
    private WeaponEffectHandler _weaponEffectHandler;
    /// <summary>
    /// Per-particle base values; scaling always starts from these rather than the current rate, so
    /// repeated retargets don't compound.
    /// </summary>
    private readonly Dictionary<ParticleSystem, float> _baseEmissionRates = new();
    private readonly Dictionary<ParticleSystem, Vector3> _baseLocalPositions = new();

    private void CacheEmissionData()
    {
        foreach (ParticleSystem particle in particleSystems)
        {
            if (particle == null)
            {
                continue;
            }

            ParticleSystem.EmissionModule emission = particle.emission;
            // Only the constant of rateOverTime is read, so a curve-based rate is cached as its
            // constant.
            _baseEmissionRates[particle] = emission.rateOverTime.constant;
            _baseLocalPositions[particle] = particle.transform.localPosition;
        }
    }

    /// <summary>
    /// 아이템을 적용해서 파타클을 출력한다.
    /// </summary>
    /// <param name="item"></param>
    public void ApplyTo(Item item)
    {
        _item = item;
        _item.OnHolderChangedEvent += OnItemHolderChanged;
        // This first holder pass runs before caching, so the caches are empty: particles aren't
        // moved back to a base position and emission isn't scaled. The UpdateTargetSprite call
        // after caching redoes both with the cached values.
        OnItemHolderChanged(this, new ItemEventArgs(_item, _item.Holder));
        CacheEmissionData();
        UpdateTargetSprite();
    }

    /// <summary>
    /// 풀 관리 시스템에 의해서 비활성화가 될 때 
    /// 초기화
    /// </summary>
    public void OnDespawned()
    {
        if (_item != null)
        {
            _item.OnHolderChangedEvent -= OnItemHolderChanged;
            _item = null;
        }

        _weaponEffectHandler = null;
        // Writing the base rates back undoes the size scaling before the caches are cleared, so
        // the next ApplyTo caches unscaled rates.
        foreach (KeyValuePair<ParticleSystem, float> pair in _baseEmissionRates)
        {
            if (pair.Key != null)
            {
                ParticleSystem.EmissionModule emission = pair.Key.emission;
                emission.rateOverTime = pair.Value;
            }
        }
        _baseEmissionRates.Clear();
        _baseLocalPositions.Clear();

        foreach (ParticleSystem particle in particleSystems)
        {
            if (particle == null)
            {
                continue;
            }

            // Clear removes live particles at once and Stop halts emission, so a pooled instance
            // shows nothing until reused.
            particle.Clear();
            particle.Stop();
        }
    }

    private void OnDestroy()
    {
        OnDespawned();
    }

    private void OnItemHolderChanged(object sender, ItemEventArgs e)
    {
        // Only a Player holder switches to its WeaponEffectHandler; any other entity or no holder
        // falls back to the item sprite.
        if (e.ItemHolder is { CurrentEntity: Player player })
        {
            _weaponEffectHandler = player.WeaponEffectHandler;
        }
        else
        {
            _weaponEffectHandler = null;
        }

        UpdateTargetSprite();
    }

    private void UpdateTargetSprite()
    {
        // Needs _item to be set, so this can run only between ApplyTo and OnDespawned.
        SpriteRenderer targetSpriteRenderer = _weaponEffectHandler != null
            ? _weaponEffectHandler.TargetSpriteRenderer
            : _item.ItemSprite;

        SetTargetSpriteRenderer(targetSpriteRenderer);
        UpdateEmissionBySpriteBounds(targetSpriteRenderer);
    }

    private void SetTargetSpriteRenderer(SpriteRenderer targetSpriteRenderer)
    {
        // A target counts as the player's weapon only when it is a renderer other than the item's
        // own sprite.
        bool isPlayerWeaponTarget = targetSpriteRenderer != null && targetSpriteRenderer != _item.ItemSprite;

        foreach (ParticleSystem particle in particleSystems)
        {
            if (particle == null)
            {
                continue;
            }

            ParticleSystem.ShapeModule shape = particle.shape;
            shape.spriteRenderer = targetSpriteRenderer;

            if (isPlayerWeaponTarget)
            {
                // With worldPositionStays false the particles sit at the weapon sprite's origin
                // with identity rotation and unit scale, and move with the weapon.
                particle.transform.SetParent(targetSpriteRenderer.transform, false);
                particle.transform.localPosition = Vector3.zero;
                particle.transform.localRotation = Quaternion.identity;
                particle.transform.localScale = Vector3.one;
            }
            else
            {
                particle.transform.SetParent(_item.transform, false);

                // Without a cached position, the local position carried over from the previous
                // parent stays.
                if (_baseLocalPositions.TryGetValue(particle, out Vector3 basePosition))
                {
                    particle.transform.localPosition = basePosition;
                }

                particle.transform.localRotation = Quaternion.identity;
                particle.transform.localScale = Vector3.one;
            }
        }
    }

    private void UpdateEmissionBySpriteBounds(SpriteRenderer targetSpriteRenderer)
    {
        if (targetSpriteRenderer == null || targetSpriteRenderer.sprite == null)
        {
            return;
        }

        Bounds bounds = targetSpriteRenderer.sprite.bounds;
        // The factor is the diagonal of the sprite's local bounds: a 3 by 4 sprite gives 5, so a
        // base rate of 10 becomes 50 per second.
        float boundsMagnitude = bounds.size.magnitude;

        foreach (ParticleSystem particle in particleSystems)
        {
            if (particle == null)
            {
                continue;
            }

            if (!_baseEmissionRates.TryGetValue(particle, out float baseRate))
            {
                continue;
            }

            float scaledRate = baseRate * boundsMagnitude;
            ParticleSystem.EmissionModule emission = particle.emission;
            emission.rateOverTime = scaledRate;
        }
    }
}
