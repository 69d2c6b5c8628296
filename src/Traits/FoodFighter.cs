/*
 * Adds 100 to eat speed as an additive modifier owned by this trait, and triggers the trait when
 * eating starts. When eating ends, it spawns the item's eat effect at the player's center. Removal
 * drops the modifier by source and removes both subscriptions.
 */
using UnityEngine;
namespace Traits;

public class FoodFighter : Trait
{
    protected override void OnRpcApply()
    {
        Player.PlayerStat.EatSpeed.AddStatModifier(new StatModifierAdditive(this, 100f));
        Player.ItemHolder.OnEatEvent += OnEat;
        Player.ItemHolder.OnStartEatEvent += OnStartEat;
    }

    private void OnStartEat(object sender, ItemEventArgs e)
    {
        this.TriggerActivateTrait();
    }

    private void OnEat(object sender, ItemEventArgs e)
    {
        // Gray for a weapon whose rank keyword is set and non-empty; otherwise the item's main
        // color.
        var color = e.Item.GetComponent<NetworkWeapon>() is { RankController.RankKeyword: not null and not "" }
            ? Color.gray
            : e.Item.Data.MainColor;
        NetworkSingleton<EffectManager>.Instance.CreateEffect(
            e.Item.Data.Interaction.EatEffect.Value,
            Player.Center.position,
            Quaternion.identity,
            color);
    }

    protected override void OnRpcRemove()
    {
        Player.PlayerStat.EatSpeed.RemoveStatModifierFromSource(this);
        Player.ItemHolder.OnEatEvent -= OnEat;
        Player.ItemHolder.OnStartEatEvent -= OnStartEat;
    }
}
