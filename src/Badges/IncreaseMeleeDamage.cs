/*
 * Gives each player an attack-damage bonus, sized from the Params[0] percent of base attack
 * damage, only while the weapon in hand has the Melee flag. ApplyToPlayer hooks the player's
 * weapon-change event and checks the current weapon right away. OnWeaponChanged then recomputes
 * the modifier on every switch. The RPC side shows a "MeleeDamage" text where the server is
 * active.
 */
using Data.Weapons;
using Mirror;

namespace Badges
{
    public class IncreaseMeleeDamage : BuffBadge
    {
        protected override string UpgradeId => "Badge_IncreaseMeleeDamage";

        protected override void ApplyToPlayer(Player player)
        {
            // DisapplyToPlayer unsubscribes the handler and removes the
            // modifier.
            player.WeaponHandler.OnWeaponChanged += OnWeaponChanged;

            // Without this call, a weapon already in hand at apply time would get no bonus until
            // the next switch.
            if (player.WeaponHandler.CurrentWeapon != null)
            {
                OnWeaponChanged(player.WeaponHandler.CurrentWeapon);
            }
        }

        private void OnWeaponChanged(NetworkWeapon newWeapon)
        {
            Player player = newWeapon.WeaponHolder;

            // A weapon with no holder leaves any existing modifier as it is.
            if (player == null)
            {
                return;
            }

            float baseValue = player.Stat.AttackDamage.BaseValue;
            // Sized from base value, not current value: base 40 with Factor 1.25 adds 10.
            float result = baseValue * Factor - baseValue;

            // Non-melee weapons remove the bonus, so it follows the weapon in hand; each change to a
            // melee weapon replaces the old modifier with a new one.
            player.Stat.AttackDamage.RemoveStatModifierFromSource(this);
            if (newWeapon.Data.Type.HasAnyFlag(WeaponType.Melee))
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
                    OtherType = "MeleeDamage"
                }, 2.0f, NPCTextType.Normal);
            }
        }

        protected override void RpcDisapplyToPlayer(Player player)
        {

        }

        public override bool Weaved() => true;
    }
}
