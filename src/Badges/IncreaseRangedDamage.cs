/*
 * Gives each player an attack-damage bonus, sized from the Params[0] percent of base attack
 * damage, only while the held weapon has the Ranged flag. ApplyToPlayer subscribes to the player's
 * weapon-change event and checks the weapon already held. OnWeaponChanged rebuilds the modifier on
 * every change. The RPC side shows a "RangedDamage" text where the server is active.
 */
using Data.Weapons;
using Mirror;

namespace Badges
{
    public class IncreaseRangedDamage : BuffBadge
    {
        protected override string UpgradeId => "Badge_IncreaseRangedDamage";

        protected override void ApplyToPlayer(Player player)
        {
            // The subscription is undone by DisapplyToPlayer, which also removes the
            // modifier.
            player.WeaponHandler.OnWeaponChanged += OnWeaponChanged;

            // Checking the current weapon here means a ranged weapon held at apply time gets the
            // bonus without waiting for a switch.
            if (player.WeaponHandler.CurrentWeapon != null)
            {
                OnWeaponChanged(player.WeaponHandler.CurrentWeapon);
            }
        }

        private void OnWeaponChanged(NetworkWeapon newWeapon)
        {
            Player player = newWeapon.WeaponHolder;

            // With no holder there is no player to change, so any modifier already present stays.
            if (player == null)
            {
                return;
            }

            float baseValue = player.Stat.AttackDamage.BaseValue;
            // Sized from base value, not current value: base 40 with Factor 1.5 adds 20.
            float result = baseValue * Factor - baseValue;

            // Non-ranged weapons remove the bonus so it follows the held weapon; switching between
            // ranged weapons clears the previous modifier before adding a new one.
            player.Stat.AttackDamage.RemoveStatModifierFromSource(this);
            if (newWeapon.Data.Type.HasAnyFlag(WeaponType.Ranged))
            {
                player.Stat.AttackDamage.AddStatModifier(new StatModifierAdditive(this, result, StatOrderType.Multiply));
            }
        }

        protected override void DisapplyToPlayer(Player player)
        {
            player.WeaponHandler.OnWeaponChanged -= OnWeaponChanged;
            player.Stat.AttackDamage.RemoveStatModifierFromSource(this);
        }

        protected override void RpcApplyToPlayer(Player player)
        {
            if (NetworkServer.active)
            {
                NetworkSingleton<NPCTextManager>.Instance.CreateNPCText<StatIncreaseString>(player.transform.position, new()
                {
                    OtherType = "RangedDamage"
                }, 2.0f, NPCTextType.Normal);
            }
        }

        protected override void RpcDisapplyToPlayer(Player player)
        {

        }

        public override bool Weaved() => true;
    }
}
