/*
 * Manages the player's equipped weapon and the shader state of its sprites. ChangeWeapon unequips
 * the old weapon and equips the new one. It then publishes the new weapon through CurrentWeapon,
 * the reactive property and OnWeaponChanged, and sets the equipment sprite. Rank styling first
 * turns off the Legendary, Mystic and DarkLegend keywords from the weapon's rank controller, then
 * turns on its current keyword. ChangeWeaponShader does this for both weapon renderers, toggles
 * the trait flag, and creates or removes the trait particle.
 */
using System;
using Data.Weapons;
using CyvaVan.Util;
using R3;
using UnityEngine;
using UnityEngine.Rendering;

[RequireComponent(typeof(PlayerAttack))]
public class WeaponHandler : MonoBehaviour
{
    [SerializeField]
    private SpriteRenderer weaponSpriteRenderer;
    
    [SerializeField]
    private SpriteRenderer weapon2SpriteRenderer;
    
    public SpriteRenderer WeaponSpriteRenderer => weaponSpriteRenderer;
    [SerializeField]
    private Transform handLeft;
    public Transform HandLeft => handLeft;

    /// <summary>
    /// False when no weapon is set, and also for the Smash and Fist types, so those count as
    /// unarmed here.
    /// </summary>
    public bool IsWeapon => CurrentWeapon && CurrentWeapon.Data.Type != WeaponType.Smash && CurrentWeapon.Data.Type != WeaponType.Fist;
    public NetworkWeapon CurrentWeapon { get; private set; }
    /// <summary>
    /// Mirrors CurrentWeapon for R3 subscribers. It is assigned before Equip runs, so subscribers
    /// see the new weapon first.
    /// </summary>
    public ReactiveProperty<NetworkWeapon> ReactiveCurrentWeapon { get; } = new ReactiveProperty<NetworkWeapon>(null);
    public event Action<NetworkWeapon> OnWeaponChanged;
    
    private static readonly int IsHaveTraitHash = Shader.PropertyToID("_IsHaveTrait");
    private GameObject _traitEffectInstance;
    private static LazyResource<GameObject> TraitEffect { get; } = new LazyResource<GameObject>("Prefab/WeaponTraitParticle");

    public void ChangeWeapon(NetworkWeapon weapon)
    {
        if(CurrentWeapon)
        {
            // The old weapon is unequipped only while this player still holds it; one held by
            // someone else is left alone.
            if(CurrentWeapon.WeaponHolder == GetComponent<Player>())
            {
                CurrentWeapon.UnEquip();
            }

            // The trait particle is dropped on any swap; only ChangeWeaponShader(true) creates it
            // again.
            if (_traitEffectInstance != null)
            {
                Destroy(_traitEffectInstance);
                _traitEffectInstance = null;
            }
        }
        CurrentWeapon = weapon;
        ReactiveCurrentWeapon.Value = weapon;
        // weapon must be non-null, since it is dereferenced here with no check.
        CurrentWeapon.Equip();
        OnWeaponChanged?.Invoke(CurrentWeapon);
        CurrentWeapon.ChangeAnimator();
        // A blank image path clears the sprite instead of reading the image's Value.
        ChangeWeaponSprite(string.IsNullOrWhiteSpace(weapon.Data.EquipmentImage.Path) ? null : weapon.Data.EquipmentImage.Value);
    }

    public void Grab()
    {
        ChangeWeaponSprite(null);
    }


    private void ChangeWeaponSprite(Sprite sprite)
    {
        weaponSpriteRenderer.sprite = sprite;
    }

    

    public event Action<WeaponHandler> OnWeaponShaderStateChanged;

    public void SetWeaponShaderRank(SpriteRenderer renderer)
    {
        // Order matters: the rank keywords are cleared before the current one is enabled, so an
        // earlier rank's keyword does not stay on alongside it.
        ResetKeywords(renderer);
        SetWeaponShader(renderer);
    }

    public void SetWeaponShaderRank(ParticleSystem particleSystem)
    {
        ResetKeywords(particleSystem);
        SetWeaponShader(particleSystem);
    }

    public void ChangeWeaponShader(bool isHaveTrait)
    {
        // Renderer.material gives each renderer its own material instance, so this flag and the
        // keywords below affect only these two weapon sprites.
        weaponSpriteRenderer.material.SetFloat(IsHaveTraitHash, isHaveTrait ? 1 : 0);
        weapon2SpriteRenderer.material.SetFloat(IsHaveTraitHash, isHaveTrait ? 1 : 0);
        
        
        ResetKeywords(weaponSpriteRenderer);
        ResetKeywords(weapon2SpriteRenderer);
        
        SetWeaponShader(weaponSpriteRenderer);
        SetWeaponShader(weapon2SpriteRenderer);
        // Raised after both materials are updated and before the trait particle is created or
        // removed.
        OnWeaponShaderStateChanged?.Invoke(this);
        if(isHaveTrait)
        {
            // An existing instance is destroyed first, so repeated true calls keep a single
            // particle.
            if (_traitEffectInstance != null)
            {
                Destroy(_traitEffectInstance);
            }
            _traitEffectInstance = Instantiate(TraitEffect.Value, weaponSpriteRenderer.transform);
            // The particle's shape follows the weapon sprite it is parented to.
            _traitEffectInstance.GetComponent<SpriteRendererParticle>().SetShapeSpriteRenderer(weaponSpriteRenderer);
        }
        else
        {
            if (_traitEffectInstance != null)
            {
                Destroy(_traitEffectInstance);
                _traitEffectInstance = null;
            }
        }
    }
    
    public void SetWeaponShader(SpriteRenderer spriteRenderer)
    {
        // With no rank keyword (no weapon, no rank controller, or an empty keyword), the material
        // is left untouched.
        var rankKeyword = CurrentWeapon?.RankController?.RankKeyword;
        if (string.IsNullOrEmpty(rankKeyword)) return;
        if (spriteRenderer == null) return;

        // A shader that lacks this keyword in its own keyword space returns an invalid keyword,
        // and the method exits.
        var keyword = spriteRenderer.material.shader.keywordSpace.FindKeyword(rankKeyword);

        if (!keyword.isValid) return;
        if (spriteRenderer.material.IsKeywordEnabled(in keyword)) return;

        spriteRenderer.material.SetKeyword(in keyword, true);
    }

    public void SetWeaponShader(ParticleSystem particleSystem)
    {
        var rankKeyword = CurrentWeapon?.RankController?.RankKeyword;
        if (string.IsNullOrEmpty(rankKeyword)) return;
        if (particleSystem == null) return;
        var particleSystemRenderer = particleSystem.GetComponent<ParticleSystemRenderer>();
        // Same steps as the sprite overload, applied to the particle renderer's material.
        var material = particleSystemRenderer.material;

        var keyword = material.shader.keywordSpace.FindKeyword(rankKeyword);

        if (!keyword.isValid) return;
        if (material.IsKeywordEnabled(in keyword)) return;
        
        material.SetKeyword(in keyword, true);
    }

    private void ResetKeywords(Renderer renderer)
    {
        // A missing weapon or controller gives empty names, which the loop skips; with no weapon,
        // all three are empty and nothing changes.
        string[] keywords = {
            CurrentWeapon?.RankController?.GetRankKeyword(WeaponRank.Legendary) ?? "", 
            CurrentWeapon?.RankController?.GetRankKeyword(WeaponRank.Mystic) ?? "",
            CurrentWeapon?.RankController?.GetRankKeyword(WeaponRank.DarkLegend) ?? ""
        };

        foreach (var keyword in keywords)
        {
            if (string.IsNullOrEmpty(keyword))
                continue;

            var foundKeyword = renderer.material.shader.keywordSpace.FindKeyword(keyword);

            if (!foundKeyword.isValid)
                continue;

            if (!renderer.material.IsKeywordEnabled(in foundKeyword))
                continue;

            renderer.material.SetKeyword(in foundKeyword, false);
        }
    }

    private void ResetKeywords(ParticleSystem particleSystem)
    {
        string[] keywords = {
            CurrentWeapon?.RankController?.GetRankKeyword(WeaponRank.Legendary) ?? "", 
            CurrentWeapon?.RankController?.GetRankKeyword(WeaponRank.Mystic) ?? "",
            CurrentWeapon?.RankController?.GetRankKeyword(WeaponRank.DarkLegend) ?? ""
        };

        var particleSystemRenderer = particleSystem.GetComponent<ParticleSystemRenderer>();
        foreach (var keyword in keywords)
        {
            if (string.IsNullOrEmpty(keyword))
                continue;
            
            var material = particleSystemRenderer.material;
            var foundKeyword = material.shader.keywordSpace.FindKeyword(keyword);

            if (!foundKeyword.isValid)
                continue;

            if (!material.IsKeywordEnabled(in foundKeyword))
                continue;

            material.SetKeyword(in foundKeyword, false);
        }
    }
}
