/*
 * Holds a synced shield value that absorbs incoming damage before it reaches the entity. Every
 * change, made through ShieldAmount, goes through the sync hook and raises
 * OnShieldAmountChangedEvent for listeners.
 */
using UnityEngine;
using Mirror;
using System;

public class LivingEntityShield : NetworkBehaviour
{
    [SyncVar(hook = nameof(OnShieldAmountChanged))] private float _shieldAmount;
    // The setter Mirror's weaver makes for a [SyncVar]: set the field, run the hook on a change.
    public float Network_shieldAmount
    {
        get => _shieldAmount;
        set { if (_shieldAmount == value) return; var old = _shieldAmount; _shieldAmount = value; OnShieldAmountChanged(old, value); }
    }
    public float ShieldAmount
    {
        get => _shieldAmount;
        set => Network_shieldAmount = value;
    }

    public LivingEntity LivingEntity { get; private set; }

    public event Action<float, float> OnShieldAmountChangedEvent;

   
    private void Awake()
    {
        LivingEntity = GetComponent<LivingEntity>();
    }

    public float ProcessDamage(AttackEvent attackEvent)
    {
        // A shield of zero or less passes the damage through unchanged.
        if (ShieldAmount <= 0)
            return attackEvent.damage;

        // Absorbs up to the shield value. For example, a shield of 30 against 50 damage leaves a
        // shield of 0 and returns 20; a shield of 80 leaves 30 and returns 0.
        var shieldAmount = Mathf.Min(ShieldAmount, attackEvent.damage);

        ShieldAmount -= shieldAmount;
        // This changes the caller's AttackEvent as well as returning the rest.
        attackEvent.damage -= shieldAmount;

        // The hit sound plays only on the local player's own object.
        if (isLocalPlayer)
        {
            MonoSingleton<SoundManager>.Instance.PlaySound(new SoundData
            {
                SoundEnum = SoundEnum.ShieldDamaged,
                Volume = 1,
                MinDistance = 0.2f,
                MaxDistance = 1,
                Position = LivingEntity.Center.position
            });
        }


        return attackEvent.damage;
    }

    private void OnShieldAmountChanged(float oldValue, float newValue)
    {
        OnShieldAmountChangedEvent?.Invoke(oldValue, newValue);
    }

    public void Reset()
    {
        // Listeners see the change from the old value to zero here, and see it again through the
        // hook when the old amount was not zero.
        OnShieldAmountChangedEvent?.Invoke(ShieldAmount, 0);
        ShieldAmount = 0f;
    }
}
