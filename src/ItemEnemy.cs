/*
 * Breakable item enemy whose barrel shell absorbs hits before the entity beneath takes real
 * damage. On server start the barrel is shown on all clients; on client start it is shown locally
 * and, on the server, health is reset, fixed max-health and knockback-resistance modifiers are
 * added and the body mass raised. While intact, every hit counts as 1 damage; the hit that would
 * take health to 0 is cancelled instead, the barrel is hidden with its break effect and sound, the
 * modifiers are removed, health is refilled and the mass lowered.
 */
using CyvaVan.Data;
using CyvaVan.Util;
using Mirror;
using UnityEngine;

public class ItemEnemy : Enemy
{
    [SerializeField] protected GameObject BarrelObject;
    [SerializeField] protected float BarrelHp = 8;
    private Data.Items.Break _breakableItem;
    private Rigidbody2D _rigidbody2D;
    
    protected StatModifierFix HpStatModifierFix;
    protected StatModifierFix KnockbackStatModifierFix;

    protected bool IsBreak = false;

    protected override void Awake()
    {
        base.Awake();
        _rigidbody2D = GetComponent<Rigidbody2D>();
        _breakableItem = Database.Search<Data.Items.Break>(Data.Id);
    }

    public override void OnSpawned()
    {
        IsBreak = false;
        base.OnSpawned();
    }

    public override void OnDespawned()
    {
        base.OnDespawned();
        IsBreak = false;
    }

    public override void OnStartServer()
    { 
        base.OnStartServer();
        SetActiveBarrel(true);
    }

    public override void OnStartClient()
    {
        base.OnStartClient();
        SetActiveBarrelImmediate(true);
        
        if (!isServer) return;
        
        LivingEntity.Health = LivingEntity.Stat.MaxHealth.Value;
        HpStatModifierFix = new StatModifierFix(this, BarrelHp);
        KnockbackStatModifierFix = new StatModifierFix(this, 1);
        LivingEntity.Stat.MaxHealth.AddStatModifier(HpStatModifierFix);
        LivingEntity.Stat.KnockBackResistance.AddStatModifier(KnockbackStatModifierFix);
        _rigidbody2D.mass = 4f;
    }

    protected override void AttackPreProcessor(AttackEvent attackEvent)
    {
        // With health 3, hits leave 2 and then 1, and the third is cancelled as the break; once
        // broken, damage passes through unchanged.
        if (!IsBreak) attackEvent.damage = 1;

        if (LivingEntity.Health - attackEvent.damage <= 0 && !IsBreak)
        {
            attackEvent.isProcessable = false;
            IsBreak = true;
            SetActiveBarrel(false);
            OnBreakItem();
        }
    }

    protected virtual void OnBreakItem()
    {
        LivingEntity.Stat.MaxHealth.RemoveStatModifier(HpStatModifierFix);
        LivingEntity.Stat.KnockBackResistance.RemoveStatModifier(KnockbackStatModifierFix);
        // Refills health to the max that remains after the barrel modifiers are removed, so the
        // entity beneath starts at full health.
        LivingEntity.Health = LivingEntity.Stat.MaxHealth.Value;
        _rigidbody2D.mass = 0.3f;
    }

    /// <summary>
    /// Runs on every client; hiding also spawns the break effect and plays the break sound.
    /// </summary>
    [ClientRpc]
    protected virtual void SetActiveBarrel(bool isActive)
    {
        SetActiveBarrelImmediate(isActive);
    }
    
    private void SetActiveBarrelImmediate(bool isActive)
    {
        BarrelObject.SetActive(isActive);
        if (!isActive)
        {
            // Without data there is no break effect or sound to look up, so only the barrel object
            // is toggled.
            if (Data == null)
                return;
            if (_breakableItem.EffectPrefab != null)
            {
                var instantParticle = NetworkSingleton<EffectManager>.Instance.CreateEffect(_breakableItem.EffectPrefab.Value, LivingEntity.CenterPos, Quaternion.identity, _breakableItem.EffectColor);
                instantParticle.transform.localScale = Vector3.one * _breakableItem.EffectScale;
            }
            if (_breakableItem.Sound != SoundEnum.None)
            {
                MonoSingleton<SoundManager>.Instance.PlaySound(new SoundData()
                {
                    SoundEnum = _breakableItem.Sound,
                    Position = transform.position,
                    Volume = 1,
                    MinDistance = 0.5f,
                });
            }
        }
    }

    public override bool Weaved()
    {
        return true;
    }
}
