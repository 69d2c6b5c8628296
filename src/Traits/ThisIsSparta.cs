/*
 * Raises the player's kick power and makes kicks throw grounded, living enemies forward and stun
 * them. The command-side apply adds a multiplicative kick-power modifier and a kick helper, both
 * removed again in OnCmdRemove. The RPC-side apply hooks the kick events that activate the trait
 * and run the throw.
 */
using Data.Stat;
using static TeamType;
using UnityEngine;
using Items;

namespace Traits
{
    public class ThisIsSparta : Trait
    {
        private Helpers.KickTraitHelper _kickTraitHelper;

        public override bool Weaved() => true;

        private float KickPowerMultiply
        {
            get => Data.Params[0];
        }

        private const float ThrowForce = 4f;
        private const float ThrowJumpHeight = 0.4f;
        private const float ThrowSpeed = 12f;

        protected override void OnCmdApply()
        {
            base.OnCmdApply();

            // The modifier is tagged with this trait as its source so OnCmdRemove can remove it by
            // source.
            Player.PlayerStat.KickPower.AddStatModifier(new StatModifierMultiplicative(this, KickPowerMultiply, StatOrderType.Default));

            _kickTraitHelper = Helpers.KickTraitHelper.Create(this, Player);
            _kickTraitHelper.RpcApply();
        }

        protected override void OnRpcApply()
        {
            base.OnRpcApply();

            Player.Kick.OnKickEvent += OnKickEvent;
            Player.Kick.OnKickEntity += OnKickEntity;
        }


        private void OnKickEvent(Vector3 vector)
        {
            // Every kick activates the trait on the server, whether or not it hits an entity.
            TriggerActivateTraitServer();
        }

        private void OnKickEntity(AttackEvent attackEvent)
        {
            //드래곤 킥 지녔다면 효과 먹히지 않는다. 이미 디버프 효과 걸어줌
            if (Owner.TryGetTrait<DragonKick>(out var dragonKick))
            {
                // Returns before any filtering, so with DragonKick no kicked entity is thrown or
                // stunned.
                return;
            }

            // 발차기 능력은 적팀에게만 적용
            if (attackEvent.target is not LivingEntity livingEntity)
            {
                return;
            }

            if (livingEntity.IsDead)
            {
                return;
            }

            if (!livingEntity.IsGroundedEntity)
            {
                return;
            }

            // Full resistance would scale the force to zero, so such entities are skipped.
            if (livingEntity.Stat.KnockBackResistance.Value >= 1f)
            {
                return;
            }

            if (livingEntity.EntityType.HasAnyFlag(EntityType.Item))
            {
                return;
            }

            if (livingEntity.Team != TeamType.Enemy)
            {
                return;
            }

            var direction = attackEvent.direction;
            // Adds 4 units horizontally in the kick's x direction; Mathf.Sign treats 0 as
            // positive, so a purely vertical kick adds a rightward push.
            var force = direction + new Vector2(ThrowForce * Mathf.Sign(direction.x), 0);
            // For example, direction (1, 0) with resistance 0.25 gives (5, 0) × 0.75 = (3.75, 0).
            force *= (1 - livingEntity.Stat.KnockBackResistance.Value);

            // The destination is the target's center offset by the scaled force.
            livingEntity.ThrowToPoint(
                livingEntity.Center.position + (Vector3)force,
                ThrowJumpHeight,
                ThrowSpeed
            );

            //스턴 이펙트 추가
            livingEntity.LastingEffectHolder.Add(new LastingEffects.StunEffect(Player, 1f));
        }

        protected override void OnRpcRemove()
        {
            base.OnRpcRemove();
            Player.Kick.OnKickEvent -= OnKickEvent;
            Player.Kick.OnKickEntity -= OnKickEntity;
        }

        protected override void OnCmdRemove()
        {
            base.OnCmdRemove();

            Player.PlayerStat.KickPower.RemoveStatModifierFromSource(this);

            // Null when no command-side apply created the helper.
            _kickTraitHelper?.Dispose();
        }
    }
}
