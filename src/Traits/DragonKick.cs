/*
 * Replaces the player's normal kick with a dashing kick. On each kick toe event, ClientKick builds
 * a tweened dash toward the side the kick aimed at and starts KickAttackTask. On the server, that
 * task polls the kick area every frame for the dash duration. It damages, knocks back and reports
 * each living entity once, and kicks loose items. Along the way it fires effects from the
 * explosive, poison and flame kick traits when the owner has them. Cancelling the held item's
 * tween, through its token and OnTweenCancel, stops both the dash and the attack loop.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Threading;
using Cysharp.Threading.Tasks;
using Helpers;
using InGameEvent.Player;
using CyvaVan.Util;
using Manager;
using UnityEngine;
using Mirror;
using R3;
using Scripts.Util;
using DG.Tweening;
using Vector2 = UnityEngine.Vector2;
using Data;
using Hit;
using ZLinq;

namespace Traits
{
    public class DragonKick : Trait
    {
        /// <summary>
        /// ClientKick passes the new sequence, the facing direction and the step that builds the
        /// dash into Process, so other code can hook the kick.
        /// </summary>
        public readonly Processor<Sequence, Vector2> KickProcessor = new();
        private Sequence _KickSequence;
        private KickTraitHelper _kickTraitHelper;
        private float AttackableCount => Data.Params[0];
        /// <summary>
        /// Entities already hit in the current kick; it is cleared at the start of each attack
        /// task, so each entity is damaged at most once per kick.
        /// </summary>
        private readonly List<LivingEntity> _hitEntities = new List<LivingEntity>();
        private const float KickDuration = 0.4f;
        private const float KickDistance = 3f;
        private const float ExplosiveFeetCount = 3f;

        /// <summary>
        /// Effect spawned at each entity damaged by the kick.
        /// </summary>
        private static readonly LazyAddressable<GameObject> EmptyHitEffect = "EmptyHitEffect";

        protected override void OnRpcApply()
        {
            if (Player == null)
                return;
   
            Player.Kick.OnKickToeEvent += OnKick;
            // Set together with the kick toe hook, so this trait handles the kick instead of the
            // regular one.
            Player.Kick.IsIgnoreKick = true;
      
            Player.Attack.playerAnimation.SetDragonKick(true);

            // The modifier is tagged with this trait as its source, which lets OnRpcRemove strip
            // it by source without keeping a reference.
            Player.PlayerStat.MaxKickAttackableCount.AddStatModifier(
                new StatModifierAdditive(this, AttackableCount));
            _kickTraitHelper = KickTraitHelper.Create(this, Player);
            
            _kickTraitHelper.RpcApply();
        }

        private void OnKick(Vector3 pos)
        {
            ClientKick(pos);
        }
        
        protected override void OnRpcRemove()
        {
            if (Player == null)
                return;
            
            Player.Kick.OnKickToeEvent -= OnKick;
            Player.Kick.IsIgnoreKick = false;
      

            Player.Attack.playerAnimation.SetDragonKick(false);

            Player.PlayerStat.MaxKickAttackableCount.RemoveStatModifierFromSource(this);
            
            _kickTraitHelper?.Dispose();
        }

        private void ClientKick(Vector2 pos)
        {
            if (Player == null)
                return;
            
            var toPos = pos - (Vector2)Player.CenterPos;
            // Only the horizontal side counts: a click anywhere to the right gives Vector2.right,
            // otherwise Vector2.left.
            var playerAttackDirection = toPos.x > 0 ? Vector2.right : Vector2.left;

            // Stops any running item tween first, then makes later cancellations of the item tween
            // kill this kick's sequence through StopKick.
            Player.Item.CancelItemTween();
            Player.Item.OnTweenCancel += StopKick;
            
            _KickSequence = DOTween.Sequence();
            
            KickProcessor.Process(
                _KickSequence, playerAttackDirection,
                (kickSequence, direction) =>
                {
                    // A negative move speed reverses the dash, and the absolute value is used for
                    // the distance.
                    if (Player.Stat.MoveSpeed.Value < 0)
                        direction *= -1;
                    // Distance scales with the square root of half the move speed: a speed of 8
                    // gives sqrt(4) = 2, so the dash covers 3 * 2 = 6 units.
                    var endPos = (Vector2)Player.transform.position + direction * KickDistance * Mathf.Sqrt(Mathf.Abs(Player.Stat.MoveSpeed.Value / 2));
                    var item = Player.Item;
                    // While an item is held, the end position is the current position, so the
                    // player does not travel.
                    if (item.IsHeld)
                        endPos = Player.transform.position;
                    
                    // The movement tween runs on the fixed update, in step with physics.
                    kickSequence.Append(
                        Player.transform.DOMove(endPos, KickDuration)
                            .SetEase(Player.Kick.JumpKickCurve))
                        .SetUpdate(UpdateType.Fixed);
                    if (!item.IsHeld)
                        kickSequence.Join(
                            item.itemSpriteTransform.DOLocalMove(item.itemSpriteTransformOffset, KickDuration)
                                .SetEase(Player.Kick.JumpKickCurve))
                            .SetUpdate(UpdateType.Fixed);
                    // When the dash ends, the item tween is cancelled, which triggers StopKick and
                    // clears _KickSequence. The sequence is also bound to item.TweenCts, with the
                    // cancellation exception suppressed.
                    kickSequence.AppendCallback(item.CancelItemTween)
                        .WithCancellation(item.TweenCts)
                        .SuppressCancellationThrow();
                });
            this.TriggerActivateTraitServer();
            // Shares the item tween token, so a cancelled item tween also ends the attack loop at
            // its next yield.
            KickAttackTask(playerAttackDirection, toPos, Player.Item.TweenCts).Forget();
        }

        private async UniTask KickAttackTask(Vector2 direction, Vector2 offset, CancellationToken cancellationToken)
        {
            // Hit detection and damage happen only on the server; clients only play the dash.
            if (!NetworkServer.active)
                return;
            
            if (Player == null || Owner == null)
                return;
            
            var startTime = Time.time;
            _hitEntities.Clear();

            int kickEffectCount = 0;
            // Companion traits are looked up once per kick rather than on every frame.
            var explosiveFeet = Owner.TryGetTrait<ExplosiveFeet>(out var ef) ? ef : null;
            var poisonKick = Owner.TryGetTrait<PoisonKick>(out var pk) ? pk : null;
            var flameKick = Owner.TryGetTrait<FlameKick>(out var fk) ? fk : null;
            while (Time.time - startTime <= KickDuration)
            {
                await UniTask.Yield(cancellationToken);
                
                if (!Player)
                    return;
                
                // Fires at 0.4 / 3 ≈ 0.133 second intervals: at roughly 0, 0.133, 0.267 and 0.4
                // seconds, so up to four bursts inside the loop.
                if (kickEffectCount * (KickDuration / ExplosiveFeetCount) <= Time.time - startTime)
                {
                    kickEffectCount++;
                    if (explosiveFeet != null && explosiveFeet.Owner != null)
                        explosiveFeet.CmdCreateExplosion(Player.CenterPos + offset);
                    if (poisonKick != null && poisonKick.Owner != null)
                        poisonKick.CmdCreateFart(Player.CenterPos + offset);
                    if (flameKick != null && flameKick.Owner != null)
                        flameKick.CmdCreateFlame(Player.CenterPos + offset);
                }
                
                foreach (LivingEntity entity in Player.Kick.KickLivingEntityCast())
                {
                    if (entity == Player || _hitEntities.Contains(entity)) continue;
                        
                    _hitEntities.Add(entity);
                        
                    // Damage is kick damage plus 60% of attack damage; for example, 10 + 0.6 * 20
                    // = 22.
                    var attackEvent = new AttackEventBuilder(Player, Player.PlayerStat.KickDamage.Value + Player.Stat.AttackDamage.Value * 0.6f)
                        .SetDamageType(DamageType.Kick)
                        .SetDirection(direction)
                        .SetIsCritical(Player.IsCritical)
                        .SetTarget(entity)
                        .Build();
                    
                    if(entity.IsDead is false)
                    {
                        // Reported for every living entity found, even when CanAttack then rejects
                        // the damage.
                        Player.Kick.CmdOnKickEntity(attackEvent);

                        if (Player.CanAttack(entity))
                        {
                            entity.TakeDamage(attackEvent);
                            NetworkSingleton<EffectManager>.Instance.CreateEffect(EmptyHitEffect.Value, entity.CenterPos, Vector2.zero);
                            // Knockback only applies to grounded entities with knockback
                            // resistance below 1 that are not items.
                            if (entity?.IsGroundedEntity is true &&
                                entity.Stat is { KnockBackResistance: { Value: < 1 } } &&
                                !entity.EntityType.HasAnyFlag(EntityType.Item))
                            {
                                var isTraitSparta = Player.TraitHolder.IsHaveTrait("Trait_ThisIsSparta");
                                var knockBackAdditive = isTraitSparta ? 3 : 1;
                                if (isTraitSparta)
                                {
                                    entity.LastingEffectHolder.Add(new LastingEffects.StunEffect(Player, 1.5f));
                                }
                                // Facing right with resistance 0.5: (1,0) + (3+1, 0) = (5,0),
                                // scaled to (2.5,0). With the Sparta trait, the additive is 3,
                                // giving (7,0) before scaling.
                                var kickPower = direction +
                                                new Vector2((KickDistance + knockBackAdditive) * Mathf.Sign(direction.x),
                                                    0);
                                
                                kickPower *= (1 - entity.Stat.KnockBackResistance.Value);
                                entity.ThrowToPoint(entity.Center.position + (Vector3)kickPower, 0.5f, 6);
                            }
                        }

                        
                        if (entity is Player playerEntity)
                        {
                            if (playerEntity == Player)
                                continue;
                            playerEntity.Item.CmdOnKick(Player, direction * Player.PlayerStat.KickPower.Value);
                            playerEntity.CmdOnKick();
                        }
                        
                        GameEvent.Invoke(new KickEntityEvent()
                        {
                            Player = Player,
                            Target = entity
                        });
                    }
                }
                
                // Items are not recorded in _hitEntities, so an item found in the cast is kicked
                // again on every frame of the dash. The player's own item and monster items are
                // skipped.
                foreach (var item in Player.Kick.KickItemCast())
                {
                    if(item.gameObject == Player.gameObject)
                        continue;
                    if(item.isPlayerItem)
                        continue;
                    if(item.Type is ItemType.Monster)
                        continue;
                    item.CmdOnKick(Player, direction * Player.PlayerStat.KickPower.Value);
                }
            }

            // One final burst from each companion trait at the end of the dash, if the player
            // still exists.
            if (Player)
            {
                if (explosiveFeet != null)
                    explosiveFeet.CmdCreateExplosion(Player.CenterPos + offset);
                if (poisonKick != null)
                    poisonKick.CmdCreateFart(Player.CenterPos + offset);
                if (flameKick != null)
                    flameKick.CmdCreateFlame(Player.CenterPos + offset);
            }
            
        }
        
        /// <summary>
        /// Kills the running dash tween and clears the reference, so a repeated cancel does
        /// nothing.
        /// </summary>
        private void StopKick()
        {
            if (_KickSequence == null)
                return;
            
            _KickSequence.Kill();
            _KickSequence = null;
        }
    }
}
