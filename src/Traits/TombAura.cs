/*
 * Fires a pooled sword-energy projectile from the player's tombstone whenever the tombstone
 * flinches and actually moves, aimed in the flinch direction. The flinch handler is wired to each
 * tombstone as it is initialized. It is detached again when the player revives or the trait is
 * removed.
 */
using UnityEngine;
using CyvaVan.Util;

namespace Traits
{
    public class TombAura : Trait
    {
        private readonly LazyResource<GameObject> _swordEnergy = new("Prefab/SwordEnergy");
        private float AuraScale => Data.Params[0];
        private float AuraArc => Data.Params[1];
        private float DamageMultiplier => Data.Params[2];

        protected override void OnRpcApply()
        {
            Player.OnTombstoneInitialized += OnTombstoneInitialized;
            Player.OnPlayerInitialized += OnPlayerInitialized;
        }

        private void OnPlayerInitialized(Player player, bool isRevive)
        {
            if (isRevive)
            {
                if (player.Tombstone)
                    player.Tombstone.OnFlinch -= OnFlinch;
            }
        }

        private void OnTombstoneInitialized(Tombstone tombstone)
        {
            // Removing before adding keeps a single subscription even if the same tombstone is
            // initialized twice.
            tombstone.OnFlinch -= OnFlinch;

            tombstone.OnFlinch += OnFlinch;
        }

        private void OnFlinch(Vector2 vector, bool isMoved)
        {
            if (isMoved)
                FireSwordEnergy(vector, Player.Tombstone.transform.position);
        }

        private void FireSwordEnergy(Vector2 direction, Vector2 startPos)
        {
            // Damage scales with current attack damage; for example, 20 attack with a multiplier
            // of 1.5 gives 30.
            var attackDamage = Player.Stat.AttackDamage.Value * DamageMultiplier; // 공격력

            // Converts the direction into a z rotation in degrees; (0, 1) gives 90 and (-1, 0)
            // gives 180.
            float angle = Mathf.Atan2(direction.y, direction.x) * Mathf.Rad2Deg;

            var rotation = Quaternion.Euler(0, 0, angle);

            var swordEnergy = PoolManager
                .Get(_swordEnergy.Value, startPos, rotation)
                .GetComponent<SwordEnergy>();

            swordEnergy.Initialize(Player, attackDamage, AuraScale, AuraArc, 4);

            this.TriggerActivateTrait();
        }

        protected override void OnRpcRemove()
        {
            Player.OnTombstoneInitialized -= OnTombstoneInitialized;
            if (Player.Tombstone)
                Player.Tombstone.OnFlinch -= OnFlinch;
        }
    }
}
