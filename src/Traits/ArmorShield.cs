/*
 * Reduces incoming damage while the player has shield, and raises activation events as the shield
 * rises above zero or falls to it. A ShieldTraitHelper is created on apply and disposed on
 * removal.
 */
using Mirror;
using UnityEngine;
using Object = UnityEngine.Object;

namespace Traits
{
public class ArmorShield : Trait
{
    private Helpers.ShieldTraitHelper _shieldTraitHelper;

    private float DamageReductionPercent => Data.Params[0];
    
    protected override void OnRpcApply()
    {
        // Reduces incoming damage by DamageReductionPercent percent while any shield remains, never below 1.
        Player.TakeDamagePreProcessor.AddPreProcessor(OnTakeDamage);
        
        _shieldTraitHelper = Helpers.ShieldTraitHelper.Create(this, Player);
        _shieldTraitHelper.RpcApply();
        Player.Shield.OnShieldAmountChangedEvent += OnShieldAmountChanged;
    }

    private void OnShieldAmountChanged(float previous, float current)
    {
        // Any positive amount counts as active, so even a partial shield activates the trait.
        if (current > 0f)
        {
            this.TriggerActivateTrait();
            return;
        }

        this.TriggerDeactivateTrait();
    }

    private void OnTakeDamage(AttackEvent attackEvent)
    {

        // At zero shield the damage passes through unchanged.
        if (Player.Shield.ShieldAmount <= 0f)
        {
            return;
        }
        
            // Cast truncates: DamageReductionPercent 30 on 15 damage gives 10.5, stored as 10.
            attackEvent.damage = (int)(attackEvent.damage * (1f - (DamageReductionPercent / 100)));
            // The floor keeps every hit at 1 damage or more. For example, 1 damage at 30 percent
            // truncates to 0 and is raised back to 1.
            if (attackEvent.damage < 1f)
            {
                attackEvent.damage = 1f;
            }
    }

    protected override void OnRpcRemove()
    {
        Player.TakeDamagePreProcessor.RemovePreProcessor(OnTakeDamage);

        _shieldTraitHelper.Dispose();
        Player.Shield.OnShieldAmountChangedEvent -= OnShieldAmountChanged;
    }
}
}
