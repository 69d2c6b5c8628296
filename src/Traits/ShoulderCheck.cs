/*
 * Pushes and stuns nearby grounded enemies while the owner rolls. Each roll event starts a
 * per-frame loop that lasts the roll duration and checks a 0.5-radius circle around the owner.
 * Each new living enemy found gets knockback scaled down by its resistance, plus a stun on the
 * server. Hit entities go into a shared set so each is pushed once per roll, and the set is
 * cleared when the loop ends by reaching its duration or losing its player.
 */
using System.Collections.Generic;
using Cysharp.Threading.Tasks;
using Cysharp.Threading.Tasks.Linq;
using Mirror;
using UnityEngine;

namespace Traits
{
    public class ShoulderCheck : Trait
    {
        /// <summary>
        /// Fixed buffer: OverlapCircle reports at most 20 colliders per frame.
        /// </summary>
        private readonly Collider2D[] _results = new Collider2D[20];
        private readonly HashSet<LivingEntity> _targets = new();

        /// <summary>
        /// Strength scales the push distance; Duration is the stun length in seconds.
        /// </summary>
        private float Strength => Data.Params[0];
        private float Duration => Data.Params[1];

        protected override void OnCmdApply()
        {
            Player.PlayerRoll.OnRpcRoll += OnRpcRoll;
        }

        private void OnRpcRoll(Vector3 direction)
        {
            var duration = Player.PlayerStat.RollDuration.Value;
            RollAsync(duration).Forget();
        }
        private async UniTask RollAsync(float duration)
        {
            var elapsed = 0f;
            await foreach (var _ in UniTaskAsyncEnumerable.EveryUpdate())
            {
                if (Player == null)
                    break;

                // Throws once the trait is cancelled, which ends the loop without reaching
                // _targets.Clear.
                TraitCancellationToken.ThrowIfCancellationRequested();

                elapsed += Time.deltaTime;
                if (elapsed >= duration)
                    break;

                // A layerMask of -1 selects every layer.
                var size = Physics2D.OverlapCircle(Player.Center.position, 0.5f, new(){layerMask = -1}, _results);
                for (var i = 0; i < size; i++)
                {
                    if (MonoSingleton<EntityManager>.Instance.GetEntityByCollider(_results[i]) is not LivingEntity livingEntity)
                        continue;
                    if (livingEntity == null || livingEntity == Player || livingEntity.IsDead || _targets.Contains(livingEntity))
                        continue;
                    // Friendly entities are never pushed.
                    if (livingEntity.EntityType.HasFlagNonAlloc(EntityType.Friend)) continue;
                    
                    var dir = (livingEntity.Center.position - Player.Center.position).normalized;
                    var force = dir * Strength;
                    
                    // Only entities with an Enemy component are pushed and recorded; other living
                    // entities are passed over.
                    if (livingEntity.TryGetComponent(out Enemy enemy))
                    {
                        if (enemy.LivingEntity.IsGroundedEntity == false)
                            continue;

                        // Such a target is skipped for this frame; the roll goes on.
                        if (enemy.LivingEntity is Player target && target.Item.IsGrounded == false)
                            continue;

                        if (enemy.LivingEntity.Stat.KnockBackResistance.Value >= 1f)
                            continue;

                        // Strength 4 with resistance 0.25 gives a force length of 4 * 0.75 = 3;
                        // resistance of 1 or more was skipped above.
                        force *= 1f - enemy.LivingEntity.Stat.KnockBackResistance.Value;
                        this.TriggerActivateTraitServer();
                        // The push goes away from the roller, from the entity's centre.
                        enemy.LivingEntity.ThrowToPoint(enemy.LivingEntity.Center.position + force,
                            0.5f, 6f);

                        // The stun is added only on the server, while the push runs wherever the
                        // loop runs.
                        if (NetworkServer.active)
                        {
                            enemy.LivingEntity.LastingEffectHolder.Add(
                                new LastingEffects.StunEffect(Player, Duration));
                        }

                        // Recorded only after a push, so a target skipped in one frame can still
                        // be hit later in the same roll.
                        _targets.Add(livingEntity);
                    }
                }
            }

            _targets.Clear();
        }
        
        protected override void OnCmdRemove()
        {
            if (Player != null)
            {
                Player.PlayerRoll.OnRpcRoll -= OnRpcRoll;
            }
        }
    }
}
