/*
 * Tracks which sprite renderer a weapon aura should follow and whether the aura is on. The target
 * is the held item's sprite when the player has no locked weapon type and holds an item with a
 * sprite; otherwise it is the weapon's own renderer. Each retarget raises
 * OnTargetSpriteRendererChanged and re-applies an active aura. Aura requests are kept in a set of
 * sources, so the aura stays on until every source has disabled it.
 */
using System;
using System.Collections.Generic;
using Data.Weapons;
using UnityEngine;

public class WeaponEffectHandler : MonoBehaviour
{
    public SpriteAura WeaponSpriteAura => SpriteAura;
    /// <summary>
    /// Set semantics: enabling twice from the same source needs only one DisableAura to remove that
    /// source.
    /// </summary>
    private readonly HashSet<object> _auraSources = new HashSet<object>();
    [SerializeField]
    private SpriteRenderer weaponSpriteRenderer;
    public event Action<SpriteRenderer> OnTargetSpriteRendererChanged;
    public SpriteRenderer TargetSpriteRenderer { get; private set; }

    public SpriteRenderer WeaponSpriteRenderer
    {
        get => weaponSpriteRenderer;
    }

    private SpriteAura SpriteAura { get; set; }
    private Color _currentColor;
    private Player _player;
    private void Awake()
    {
        SpriteAura = GetComponentInChildren<SpriteAura>();
        _player = GetComponentInParent<Player>();
    }

    private void Start()
    {
        ResetSpriteRenderer();
    }

    public void SetTargetSpriteRenderer(SpriteRenderer targetSpriteRenderer)
    {
        TargetSpriteRenderer = targetSpriteRenderer;
        OnTargetSpriteRendererChanged?.Invoke(TargetSpriteRenderer);
        // Re-applies the aura after a retarget so an active aura carries over, using the colour
        // from the most recent EnableAura.
        if (_auraSources.Count > 0)
        {
            SpriteAura.SetAura(true, _currentColor);
        }
    }

    public void ResetSpriteRenderer()
    {
        if (_player != null && _player.LockedWeaponType == WeaponType.None)
        {
            var itemHolder = _player.ItemHolder;
            if (itemHolder != null && itemHolder.HoldingItem != null && itemHolder.HoldingItem.ItemSprite != null)
            {
                TargetSpriteRenderer = itemHolder.HoldingItem.ItemSprite;
                OnTargetSpriteRendererChanged?.Invoke(TargetSpriteRenderer);
                if (_auraSources.Count > 0)
                {
                    SpriteAura.SetAura(true, _currentColor);
                }
                return;
            }
        }

        TargetSpriteRenderer = weaponSpriteRenderer;
        OnTargetSpriteRendererChanged?.Invoke(TargetSpriteRenderer);
        if (_auraSources.Count > 0)
        {
            SpriteAura.SetAura(true, _currentColor);
        }
    }

    public void EnableAura(object source, Color auraColor)
    {
        _auraSources.Add(source);
        // Last caller wins: the colour is overwritten even while other sources remain active.
        _currentColor = auraColor;
        SpriteAura.SetAura(true, _currentColor);
    }

    public void DisableAura(object source)
    {
        _auraSources.Remove(source);
        // Example: with two sources enabled, disabling one leaves the aura on in the last colour,
        // and disabling the second turns it off.
        if (_auraSources.Count == 0)
        {
            SpriteAura.SetAura(false, Color.clear);
        }
    }
}
