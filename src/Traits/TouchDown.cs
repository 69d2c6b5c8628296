/*
 * Replaces the player's roll with a jumping dash that ends in a ground slam. On the command side,
 * roll stats are modified; on the RPC side, a roll processor is registered. The processor clamps
 * the destination at walls and builds a tween sequence that moves the player while the item sprite
 * arcs up and back down. It also repeats roll animations mid-dash. On landing, it plays an effect
 * and, on the server only, damages and knocks back nearby living entities with distance falloff.
 * Invincibility lasts for the roll and is lifted on landing, kill or cancellation.
 */
using System.Linq;
using Mirror;
using UnityEngine;
namespace Traits
{
    using System.Threading;
    using DG.Tweening;
    using Cysharp.Threading.Tasks;
    using CyvaVan.Util;

    public class TouchDown : Trait
    {
        private float AttackDamageRatio => Data.Params[0];
        private float AttackRange => Data.Params[1];
        private float KnockBackPower => Data.Params[2];

        private static readonly LazyResource<TouchDownParameter> LazyParameter =
            new("SO/Traits/TouchDown/TouchDownParameter");

        private static TouchDownParameter TouchDownParameter => LazyParameter.Value;

        protected override void OnCmdApply()
        {
            base.OnCmdApply();
            // Each modifier uses this trait as its source, so removal strips all three by source
            // alone.
            Player.PlayerStat.RollAnimationMultiplier.AddStatModifier(new StatModifierMultiplicative(this,
                TouchDownParameter.rollAnimMultiplier, StatOrderType.Last));
            Player.PlayerStat.RollDistance.AddStatModifier(new StatModifierAdditive(this,
                TouchDownParameter.rollDistanceAddition, StatOrderType.Last));
            Player.PlayerStat.RollChance.AddStatModifier(new StatModifierAdditive(this, 0.003f, StatOrderType.Last));
        }

        protected override void OnCmdRemove()
        {
            base.OnCmdRemove();
            Player.PlayerStat.RollAnimationMultiplier.RemoveStatModifierFromSource(this);
            Player.PlayerStat.RollDistance.RemoveStatModifierFromSource(this);
            Player.PlayerStat.RollChance.RemoveStatModifierFromSource(this);
        }

        protected override void OnRpcApply()
        {
            Player.PlayerRoll.RollProcessor.Add(RollProcess);
        }

        protected override void OnRpcRemove()
        {
            Player.PlayerRoll.RollProcessor.Remove(RollProcess);
        }

        private void RollProcess(Sequence rollSequence, Vector2 direction, System.Action<Sequence, Vector2> next)
        {
            // Without a player or owner, the processor returns without extending the sequence or
            // calling next.
            if (Player == null || Owner == null)
                return;

            // Player, owner and parameters are captured here, so the delayed callbacks and the
            // animation loop keep using these values.
            var player = Player;
            var owner = Owner;
            var attackDamageRatio = AttackDamageRatio;
            var attackRange = AttackRange;
            var knockBackPower = KnockBackPower;
            Item item = player.Item;

            player.PlayerRoll.InvokeSetPlayerInvincible(true);

            Vector2 rollDirection = direction.normalized;
            // A zero input direction falls back to the way the player is facing.
            if(rollDirection == Vector2.zero)
                rollDirection = player.Watching.IsWatchingLeft? Vector2.left : Vector2.right;
                
            // Reach is half the move speed capped at the maximum roll distance: a move speed of 6
            // gives 3, or 2.5 if the cap is 2.5. That reach is then scaled by the roll distance
            // stat.
            var rollAmount = player.Stat.MoveSpeed.Value / 2f > player.PlayerStat.MaxRollDistance
                ? player.PlayerStat.MaxRollDistance
                : player.Stat.MoveSpeed.Value / 2f;
            var frontDirection = player.PlayerStat.RollDistance.Value * rollAmount *
                                 rollDirection;

            var playerTransform = player.transform;
            var player_DestinationPoint = (Vector2)playerTransform.position + frontDirection;

            Collider2D rootCollider = player.PlayerRoll.RootCollider2D;
            Vector2 rollStartPoint = rootCollider.offset + (Vector2)rootCollider.transform.position;
            var contactFilter2D = new ContactFilter2D { useTriggers = false, useLayerMask = true };
            contactFilter2D.SetLayerMask(player.Move.KnockBackLayerMask);

            // The one-slot buffer receives the first non-trigger hit on the knockback layers along
            // the full dash path.
            Physics2D.Raycast(rollStartPoint, frontDirection, contactFilter2D, _hit,
                frontDirection.magnitude);
            var hitInfo = _hit[0];
            
            if (hitInfo)
            {
                // On a hit, the dash is shortened by ten percent so it stops short of the
                // obstacle: a 2 unit gap becomes 1.8, while gaps of 0.1 or less are kept as they
                // are.
                frontDirection = hitInfo.point - rollStartPoint;
                if (frontDirection.magnitude > 0.1f)
                {
                    frontDirection -= 0.1f * frontDirection;
                }
                
                // Clearing the slot keeps a later roll that hits nothing from reading this hit
                // again.
                _hit[0] = default;
            }

            player_DestinationPoint = (Vector2)playerTransform.position + frontDirection;

            float magnitude = frontDirection.magnitude;
            float rollDuration = player.PlayerStat.RollDuration.Value;

            player.Item.IsGrounded = false;

            LoopRollAnimation(rollDuration,
                player.PlayerStat.RollDuration.Value * player.PlayerStat.RollAnimationMultiplier.Value,
                item.TweenCts).Forget();

            // When the player's item is held, the destination becomes the current position, so
            // only the hop plays.
            if (item.IsHeld)
                player_DestinationPoint = playerTransform.position;

            var dotProduct = Vector3.Dot(frontDirection.normalized, Vector3.right);
            // Jump height grows with dash length and is highest for horizontal dashes, since the
            // absolute dot with right is 1 horizontally and 0 vertically.
            var heightMagnitude =
                (magnitude * TouchDownParameter.heightMagnitudeMultiplier) +
                TouchDownParameter.jumpHeight +
                Mathf.Abs(dotProduct) * TouchDownParameter.dotProductMultiplier;

            // The rise takes all but the touch-down time, and the fall is inserted at that point,
            // so both end together at rollDuration.
            float jumpUpDuration = rollDuration - TouchDownParameter.touchDownDuration;

            this.TriggerActivateTrait();

            rollSequence
                .Append(playerTransform.DOMove(player_DestinationPoint,
                    rollDuration).SetEase(Ease.Linear)).SetUpdate(UpdateType.Fixed, true)
                .Join(player.Item.itemSpriteTransform.DOLocalMoveY(heightMagnitude,
                        jumpUpDuration).SetEase(TouchDownParameter.jumpUpCurve))
                .Insert(jumpUpDuration,
                    player.Item.itemSpriteTransform.DOLocalMoveY(player.Item.itemSpriteTransformOffset.y,
                        TouchDownParameter.touchDownDuration).SetEase(TouchDownParameter.jumpDownCurve))
                .AppendCallback(() => OnRollEnd(heightMagnitude, player, attackDamageRatio, attackRange,
                    knockBackPower))
                .AppendCallback(item.CancelItemTween)
                .OnKill(() =>
                {
                    player.PlayerRoll.InvokeSetPlayerInvincible(false);
                    player.Item.IsGrounded = true;
                });

            // Cancelling the item's tween token also clears invincibility and grounding when the
            // sequence is cut short.
            rollSequence.WithCancellation(item.TweenCts)
                .SuppressCancellationThrow().ContinueWith(_ =>
                {
                    player.PlayerRoll.InvokeSetPlayerInvincible(false);
                    player.Item.IsGrounded = true;
                });
            
            return;

            async UniTask LoopRollAnimation(float rollDuration, float rollDurationStat, CancellationToken token)
            {
                // The period is roll duration times the animation multiplier, so the count is the
                // inverse of that multiplier: at 0.25 it is 4, and three extra roll animations
                // play, one per period.
                float rollCount = rollDuration / rollDurationStat;

                for (int i = 0; i < rollCount - 1; ++i)
                {
                    await UniTask.WaitForSeconds(rollDurationStat, cancellationToken: token);
                    // Stops repeating if the owner was destroyed during the wait.
                    if (owner == null)
                        return;

                    if (player.isOwned)
                        player.Attack.playerAnimation.Roll();

                    player.PlayerRoll.ExecuteRollEvent(frontDirection);
                }
            }
        }

        private void OnRollEnd(float jumpHeight, Player player, float attackDamageRatio, float attackRange,
            float knockBackPower)
        {
            player.PlayerRoll.InvokeSetPlayerInvincible(false);
            player.Item.IsGrounded = true;

            if (player == null)
                return;
            NetworkSingleton<EffectManager>.Instance
                .CreateEffect(TouchdownParticle.Value.gameObject, player.transform.position).transform.localScale =
                Vector3.one * player.PlayerScaleController.PlayerScaleRatio;

            if (player.isLocalPlayer)
                RumbbleManager.StartRumbble(.5f, .5f, 0.2f).Forget();

            // The effect and rumble run on every peer, while damage is dealt only on the server.
            if (!NetworkServer.active)
                return;
            // Range scales with player size, so a scale ratio of 2 doubles the slam radius.
            var scaledRange = attackRange * player.PlayerScaleController.PlayerScaleRatio;
            var entities = EntityManager.GetAttackTargetsInRange(player.AttackTargets,
                    scaledRange,
                    player.CenterPos)
                .Where(entity => player.CanAttack(entity));

            foreach (var entity in entities)
            {
                if (entity == player)
                    continue;

                // Whatever the player is holding is skipped, so the slam does not hit it.
                if (player.ItemHolder.IsHoldingItem)
                {
                    if (entity.gameObject == player.ItemHolder?.HoldingItem.gameObject)
                        continue;
                }

                if (entity is not LivingEntity targetLivingEntity)
                    continue;
                Vector2 direction = (targetLivingEntity.CenterPos - player.CenterPos);
                var strength = direction.normalized * knockBackPower;
                // Damage is attack damage times the ratio plus five per unit of jump height,
                // falling off linearly to zero at the range edge; 10 attack, ratio 2 and height 1
                // give 25, or 12.5 at half range.
                var damage = (player.Stat.AttackDamage.Value * attackDamageRatio) + (jumpHeight * 5);
                damage *= 1 - (Vector2.Distance(player.CenterPos, targetLivingEntity.CenterPos) / scaledRange);

                var attackEvent = new AttackEventBuilder()
                    .SetAttacker(player)
                    .SetDamage(damage)
                    .SetDamageType(DamageType.Trait)
                    .SetDirection(strength)
                    .SetStrength(knockBackPower)
                    .SetKnockBackTime(0.2f)
                    .Build();

                targetLivingEntity.TakeDamage(attackEvent);
            }
        }

        /// <summary>
        /// A single raycast buffer is reused by every roll of this trait instance.
        /// </summary>
        private readonly RaycastHit2D[] _hit = new RaycastHit2D[1];
        private static readonly LazyResource<Effect> TouchdownParticle = new("Prefab/TraitEffect/Touchdown/TouchdownParticle");
    }
}
