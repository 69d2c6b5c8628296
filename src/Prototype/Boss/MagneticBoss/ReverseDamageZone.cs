/*
 * Disarms players whose held weapon's sprite comes within size of the zone. It checks every frame,
 * makes the player drop the item and, on the server, applies a knockback hit from the attacker
 * given to Initialize. A per-player set cleared after one second stops the same player from being
 * hit on every frame while they stay in range.
 */
using System;
using System.Collections.Generic;
using Cysharp.Threading.Tasks;
using DG.Tweening;
using Mirror;
using ZLinq;

namespace Prototype.Boss.MagneticBoss
{
    using UnityEngine;

    public class ReverseDamageZone : MonoBehaviour
    {
        [SerializeField] private float size;

        private Entity _attacker;
        private readonly HashSet<Player> _affectedPlayers = new();

        public void Initialize(Entity attacker)
        {
            _attacker = attacker;
        }

        private void Update()
        {
            // Keeps only players holding an item whose type has the Weapon flag set.
            var players = PlayerManager.Players.Select(x => x.Player)
                .Where(x => x != null && x.ItemHolder.HoldingItem != null && (x.ItemHolder.HoldingItem.Data.Type &
                                                                 Data.ItemType.Weapon) != 0);

            foreach (var player in players)
            {
                if (player == null) continue;

                // Distance is measured to the sprite of player.Item, not to the player's position.
                if (Vector3.Distance(transform.position, player.Item.itemSpriteTransform.position) <= size)
                    TakeReverseDamage(player);
            }
        }

        private void TakeReverseDamage(Player player)
        {
            if (player.IsHide) return;

            // Add returns false for a player already in the set, so repeat contacts within the
            // one-second window are ignored.
            if (!_affectedPlayers.Add(player)) return;
            RemoveFromAffectedPlayersAfterDelay(player, 1f);

            // Taken before the drop so the knockback points from the zone toward the weapon
            // sprite.
            var from = (player.Item.itemSpriteTransform.position - transform.position).normalized;

            player.ItemHolder.HoldingItem?.Drop();

            // Without an attacker the weapon is still dropped, but no damage or sprite tween
            // follows.
            if (_attacker == null) return;

            var attackEventBuilder = new AttackEventBuilder(_attacker, 50f)
                .SetDirection(from)
                .SetStrength(10f)
                .SetKnockBackTime(1.5f);

            // Damage is applied only on the server, while the sprite tween below runs everywhere.
            if (NetworkServer.active)
            {
                player.TakeDamage(attackEventBuilder.Build());
            }

            // Eases the item sprite back to its rest height over 0.5 seconds.
            player.Item.itemSpriteTransform
                .DOLocalMoveY(player.Item.itemSpriteTransformOffset.y, 0.5f)
                .SetEase(Ease.Linear);
        }

        private void RemoveFromAffectedPlayersAfterDelay(Player player, float time)
        {
            UniTask.Delay(TimeSpan.FromSeconds(time)).ContinueWith(() => _affectedPlayers.Remove(player));
        }

        private void OnDrawGizmosSelected()
        {
            Gizmos.color = Color.red;
            Gizmos.DrawWireSphere(transform.position, size);
        }
    }
}
