/*
 * Each time the player finishes eating, adds a trait-typed shield of Amount and triggers the trait
 * on the server. A ShieldTraitHelper is created and applied alongside, then disposed on remove.
 */
using Helpers;

namespace Traits;

public class Harden : Trait
{
    private ShieldTraitHelper _shieldTraitHelper;

    private float Amount => Data.Params[0];

    protected override void OnRpcApply()
    {
        Player.ItemHolder.OnEatEvent += OnEat;

        _shieldTraitHelper = ShieldTraitHelper.Create(this, Player);
        _shieldTraitHelper.RpcApply();
    }

    private void OnEat(object sender, ItemEventArgs e)
    {
        Player.AddShield(new ShieldEvent(Player, Amount, ShieldEventTypes.Trait));
        this.TriggerActivateTraitServer();
    }

    protected override void OnRpcRemove()
    {
        Player.ItemHolder.OnEatEvent -= OnEat;
        _shieldTraitHelper.Dispose();
    }
}
