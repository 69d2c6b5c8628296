/*
 * Trait behaviours that hook into the player, item and combat systems. Most traits pair OnRpcApply
 * with OnRpcRemove: apply subscribes handlers or attaches helpers, and remove must detach the same
 * handler or instance. Hop also uses the OnCmdApply/OnCmdRemove pair to add and remove its
 * roll-distance modifier. Tuning values come from Data.Params by fixed index, so the order of
 * values in each trait's data matters. Active traits call TriggerActivateTrait, with true for
 * effects that stay on and false for a single pulse, and persistent effects end with
 * TriggerDeactivateTrait. Many classes here only declare the two Rpc hooks with empty bodies.
 */
using System;
using System.Collections.Generic;
using Cysharp.Threading.Tasks;
using Cysharp.Threading.Tasks.Linq;
using DG.Tweening;
using DG.Tweening.Core;
using DG.Tweening.Plugins.Options;
using Helpers;
using LastingEffects;
using Mirror;
using Players;
using CyvaVan.Util;
using UnityEngine;
using Utils;
using Utils.Observable;
using ZLinq;
using ZLinq.Linq;
using Random = UnityEngine.Random;

namespace Traits
{
    /// <summary>
    /// Adds a burn stack to a living target whenever the owning player lands a critical hit.
    /// </summary>
    public class Heating : Trait
    {
        /// <summary>
        /// Index 0 of the trait data gives the burn length passed to each new BurnStackEffect.
        /// </summary>
        private float BurnDuration => Data.Params[0];

        /// <summary>
        /// The event is static, so the subscription outlives this object until OnRpcRemove detaches
        /// it; without that the handler would keep adding burns after removal.
        /// </summary>
        protected override void OnRpcApply()
        {
            LivingEntityManager.OnServerDamageTaken += OnServerDamageTaken;
        }

        /// <summary>
        /// Runs for every damage event the manager raises, from any attacker, so the checks below
        /// narrow it to this trait's owner.
        /// </summary>
        private void OnServerDamageTaken(IDamageTaker taker, AttackEvent attackEvent)
        {
            // Non-critical hits are ignored, so only crits apply burn.
            if (!attackEvent.isCritical)
                return;

            // The cast makes the comparison use UnityEngine.Object equality against Player, so
            // hits from other attackers are dropped.
            if ((UnityEngine.Object)attackEvent.attacker != Player)
                return;

            if (attackEvent.target is not LivingEntity livingEntity)
                return;

            // The activation pulse comes before the effect is added, so it fires once per
            // qualifying crit.
            this.TriggerActivateTrait(false);
            livingEntity.LastingEffectHolder.Add(new BurnStackEffect(Player, BurnDuration));
        }

        /// <summary>
        /// Detaches the exact method group added in OnRpcApply, which is what lets the static event
        /// release this handler.
        /// </summary>
        protected override void OnRpcRemove()
        {
            LivingEntityManager.OnServerDamageTaken -= OnServerDamageTaken;
        }
    }

    /// <summary>
    /// Lengthens the roll distance and fires an activation pulse on each roll.
    /// </summary>
    public class Hop : Trait
    {
        /// <summary>
        /// Kept so OnCmdRemove can remove the same modifier instance that OnCmdApply added; it
        /// stays null until OnCmdApply runs.
        /// </summary>
        private StatModifierAdditive _statModifierAdditive;

        private float Factor => Data.Params[0];
        
        /// <summary>
        /// Builds an additive modifier of Factor (Data.Params[0]) at the ValueOperation stage and
        /// attaches it to RollDistance.
        /// </summary>
        protected override void OnCmdApply()
        {
            _statModifierAdditive = new StatModifierAdditive(this, Factor, StatOrderType.ValueOperation);
            Player.PlayerStat.RollDistance.AddStatModifier(_statModifierAdditive);
        }

        /// <summary>
        /// The roll subscription lives on the Rpc pair, apart from the stat change on the Cmd pair.
        /// </summary>
        protected override void OnRpcApply()
        {
            Player.PlayerRoll.OnRpcRoll += OnRoll;
        }

        /// <summary>
        /// The roll direction is not used; each roll only sends a pulse.
        /// </summary>
        private void OnRoll(Vector3 vector)
        {
            this.TriggerActivateTrait(false);
        }

        protected override void OnRpcRemove()
        {
            Player.PlayerRoll.OnRpcRoll -= OnRoll;
        }

        /// <summary>
        /// Passes the stored instance, so the modifier removed is the one this trait added.
        /// </summary>
        protected override void OnCmdRemove()
        {
            Player.PlayerStat.RollDistance.RemoveStatModifier(_statModifierAdditive);
        }
    }

    /// <summary>
    /// After eating, the player leaves a trail of burning floor effects for a timed period, and
    /// eating again refreshes that period.
    /// </summary>
    public class HotWheels : Trait
    {
        /// <summary>
        /// Both prefabs are held lazily, and the one used is chosen from Owner.IsBlueFlame each
        /// time a prefab is needed.
        /// </summary>
        private readonly LazyResource<GameObject> _flameFloorEffect = new("Network/FlameFloor");
        private readonly LazyResource<GameObject> _blueFlameFloorEffect = new("Network/BlueFlameFloor");
        /// <summary>
        /// Created once in OnRpcApply and disposed in OnRpcRemove; FlameAsync replaces its Effect
        /// and spawns through it.
        /// </summary>
        private FloorEffectHelper _floorEffectHelper;
        /// <summary>
        /// Seconds left in the current flame walk, counted down by FlameAsync and reset to Time on
        /// each eat.
        /// </summary>
        private float _timer;
        /// <summary>
        /// True while a FlameAsync loop is running, so a further eat only refreshes _timer and does
        /// not start a second loop.
        /// </summary>
        private bool _isFlameWalking;
        private float Time => Data.Params[0];
        private float Duration => Data.Params[1];
        private float FlameHoldingTime => Data.Params[2];

        /// <summary>
        /// The order matters: base runs first, then the eat handler is added, then the helper is
        /// built. A flame walk can start as soon as the handler is subscribed, and FlameAsync needs
        /// _floorEffectHelper to exist.
        /// </summary>
        protected override void OnRpcApply()
        {
            // Unlike the empty traits in this file, this override calls the base apply and remove.
            base.OnRpcApply();
            Player.ItemHolder.OnEatEvent += OnEat;
            // Picks the starting prefab, and FlameAsync swaps it later on each tick.
            var effect = Owner.IsBlueFlame ? _blueFlameFloorEffect.Value : _flameFloorEffect.Value;
            // The helper targets Player.AttackTargets and calls OnFlameTick at a 0.5 s interval,
            // with an int.MaxValue count and the trait's cancellation token.
            _floorEffectHelper = FloorEffectHelper.Create(OnFlameTick, Player.AttackTargets, effect.GetComponent<GroupFart>(),
                0.5f, int.MaxValue, TraitCancellationToken, Player);
        }

        /// <summary>
        /// Called by the helper with the entities inside a flame. Each living entity gets a burn
        /// stack lasting Duration (Data.Params[1]).
        /// </summary>
        private void OnFlameTick(IEnumerable<Entity> entities)
        {
            // Burns are added only where a server is active, so client copies of this trait do
            // nothing here.
            if (!NetworkServer.active)
                return;

            foreach (var entity in entities)
            {
                if (entity is not LivingEntity livingEntity)
                    continue;

                livingEntity.LastingEffectHolder.Add(new BurnStackEffect(Player, Duration));
            }
        }
        
        /// <summary>
        /// For example, with Time = 3, eating sets _timer to 3. If a walk is already running with 1
        /// s left, it now runs about 3 s more and no new loop starts.
        /// </summary>
        private void OnEat(object sender, ItemEventArgs e)
        {
            _timer = Time;

            if (!_isFlameWalking)
                FlameAsync().Forget();
            
            // The activation is marked persistent here and is cleared by the deactivate call at
            // the end of FlameAsync.
            this.TriggerActivateTrait(true);
        }
        
        /// <summary>
        /// Spawns a floor flame every 0.2 s until _timer runs out or the player dies or is
        /// destroyed. With _timer at 3, that is about 15 spawns.
        /// </summary>
        private async UniTask FlameAsync()
        {
            // Returns without setting _isFlameWalking, so a later eat can try again.
            if (!Owner || !Player)
                return;

            _isFlameWalking = true;
            const float interval = 0.2f;

            // The loop also stops on death, and any time still left on _timer is dropped when the
            // reset runs below.
            while (_timer > 0 && Player && !Player.IsDead)
            {
                if (!Player)
                    break;

                _timer -= interval;
                // The prefab is re-read on each tick, so a change to Owner.IsBlueFlame mid-walk
                // switches later flames to the other colour.
                var effect = Owner.IsBlueFlame ? _blueFlameFloorEffect.Value : _flameFloorEffect.Value;
                var group = effect.GetComponent<GroupFart>();

                _floorEffectHelper.Effect = group;
                // Each tick drops one floor flame at the player's centre, radius 0.6, lasting
                // FlameHoldingTime seconds. The helper created in OnRpcApply then applies
                // OnFlameTick to targets inside it every 0.5 s.
                _floorEffectHelper.Spawn(Player.Center.position, 0.6f, FlameHoldingTime);
                // Time-based wait, so the 0.2 s interval is independent of frame rate.
                await UniTask.Delay(TimeSpan.FromSeconds(interval));
            }

            // Deactivation comes before the flag is cleared. After the reset, _timer is 0 and
            // _isFlameWalking is false, ready for the next eat.
            this.TriggerDeactivateTrait();
            _isFlameWalking = false;
            _timer = 0f;
        }

        private void OnFartDespawn(GroupFart fart)
        {
            fart.OnDespawn -= OnFartDespawn;
        }
        
        /// <summary>
        /// Undoes OnRpcApply: removes the eat handler and disposes the floor helper.
        /// </summary>
        protected override void OnRpcRemove()
        {
            base.OnRpcRemove();
            Player.ItemHolder.OnEatEvent -= OnEat;
            _floorEffectHelper.Dispose();
        }
    }
    
    /// <summary>
    /// While the owner rolls, heals each damaged, grounded teammate touched by the roll once for
    /// that roll.
    /// </summary>
    public class Hug : Trait
    {
        /// <summary>
        /// Reusable buffer for the overlap query, so at most 20 colliders are checked per frame and
        /// any beyond that are not seen.
        /// </summary>
        private readonly Collider2D[] _results = new Collider2D[20];
        /// <summary>
        /// Entities already healed in the current roll. Checking it keeps the heal to once per
        /// roll, and the set is cleared when the roll ends.
        /// </summary>
        private readonly HashSet<LivingEntity> _targets = new();
        
        private float HealAmount => Data.Params[0];

        protected override void OnRpcApply()
        {
            Player.PlayerRoll.OnRpcRoll += OnRpcRoll;
        }

        /// <summary>
        /// Starts a fire-and-forget per-frame scan that lasts as long as the roll.
        /// </summary>
        private void OnRpcRoll(Vector3 direction)
        {
            // RollDuration is read once when the roll starts, so a stat change during the roll
            // does not change its length.
            var duration = Player.PlayerStat.RollDuration.Value;
            RollAsync(duration, direction).Forget();
        }

        /// <summary>
        /// Scans once per frame and stops when elapsed reaches duration. For example, a 0.5 s roll
        /// at 60 fps gives about 30 scans.
        /// </summary>
        private async UniTask RollAsync(float duration, Vector3 direction)
        {
            var elapsed = 0f;
            await foreach (var _ in UniTaskAsyncEnumerable.EveryUpdate())
            {
                // A frame with no Player is skipped before elapsed is advanced, so that frame does
                // not count toward the duration.
                if (!Player)
                    continue;

                // Throws and ends the loop when the trait's token is cancelled.
                TraitCancellationToken.ThrowIfCancellationRequested();
                
                // Uses UnityEngine.Time here, because Time on its own in this class would mean
                // UnityEngine.Time (there is no Time member in Hug).
                elapsed += Time.deltaTime;
                if (elapsed >= duration)
                    break;
                
                // The mask ~3072 clears bits 10 and 11, so colliders on those two layers are
                // excluded, and trigger colliders are included.
                var filter = new ContactFilter2D { layerMask = ~3072, useLayerMask = true, useTriggers = true };
                // The radius is 1.8 × 0.8 = 1.44 around the player's centre, and resultCount caps
                // the loop below at the number of buffer entries filled.
                var resultCount = Physics2D.OverlapCircle(Player.Center.position, 1.8f * 0.8f, filter, _results);
                
                for (var i = 0; i < resultCount; i++)
                {
                    // A collider that maps to no living entity is skipped.
                    if (EntityManager.Instance.GetEntityByCollider(_results[i]) is not LivingEntity livingEntity)
                        continue;

                    // The null check uses Unity's overloaded equality, which also catches
                    // destroyed objects. Self, entities already healed, and Friend-flagged
                    // entities are excluded.
                    if (livingEntity == null || livingEntity == Player || _targets.Contains(livingEntity) || livingEntity.EntityType.HasFlagNonAlloc(EntityType.Friend))
                        continue;

                    // Only grounded entities on the owner's team qualify.
                    if (livingEntity.Team != Player.Team || livingEntity.IsGroundedEntity == false)
                        continue;

                    // A player also needs its Item to be grounded.
                    if (livingEntity is Player player && player.Item.IsGrounded == false)
                        continue;

                    // Dead targets and targets at or above max health are skipped, so a
                    // full-health ally does not use up its one heal for this roll.
                    if (livingEntity.IsDead || livingEntity.Health >= livingEntity.Stat.MaxHealth.Value)
                        continue;

                    // Each healed target sends its own pulse, so one roll can fire several.
                    this.TriggerActivateTrait(false);

                    // The heal itself is applied only where a server is active, while the visual
                    // effect below is created on every peer that runs this loop.
                    if (NetworkServer.active)
                        livingEntity.TakeHeal(new HealEvent(Player, HealAmount, HealEventTypes.DefaultHeal, true, true));
                    
                    // For a player, the heal effect is then attached to the foot transform, while
                    // other entities keep it at the spawn position only.
                    var effect = NetworkSingleton<EffectManager>.Instance.CreateEffect(PreloadedAssets.HealEffect, livingEntity.transform.position);
                    if (livingEntity is Player p)
                        effect.SetTarget(p.PlayerFootTransform, false);
                    
                    // Recording the target here keeps the heal to once per roll even if the entity
                    // stays in range on later frames.
                    _targets.Add(livingEntity);
                }
            }
            // Runs only when the loop exits by break, so the next roll starts with an empty set.
            _targets.Clear();
        }

        protected override void OnRpcRemove()
        {
            Player.PlayerRoll.OnRpcRoll -= OnRpcRoll;
        }
    }

    /// <summary>
    /// Applies an attack-speed multiplier for as long as the trait is held.
    /// </summary>
    public class Hurry : Trait
    {
        private StatHelper _statHelper;
        private float Amount => Data.Params[0];

        protected override void OnRpcApply()
        {
            // The percentage is turned into a fraction: Amount = 20 becomes a modifier value of
            // 0.2 at the ValueOperation stage.
            _statHelper = StatHelper.Create(StatType.AttackSpeed, new StatModifierMultiplicative(this, Amount / 100f, StatOrderType.ValueOperation));
            _statHelper.ApplyTo(Player);
            // The activation stays on from apply until the matching deactivate in OnRpcRemove.
            this.TriggerActivateTrait(true);
        }

        protected override void OnRpcRemove()
        {
            // Removes the helper built in OnRpcApply from the same Player.
            _statHelper.RemoveFrom(Player);
            this.TriggerDeactivateTrait();
        }
    }
    
    /// <summary>
    /// Adds no members, so it runs exactly the apply and remove logic of Hurry.
    /// </summary>
    public class Hurry3 : Hurry { }
    /// <summary>
    /// Both hooks have empty bodies and do not call base, so whatever the base apply or remove does
    /// is not run for this trait.
    /// </summary>
    public class AdrenalineField : Trait
    {
        protected override void OnRpcApply()
        {

        }

        protected override void OnRpcRemove()
        {

        }
    }
    /// <summary>
    /// Its hooks are empty like AdrenalineField's, and the Param0 property below is its only other
    /// member.
    /// </summary>
    public class Armor : Trait
    {
        /// <summary>
        /// Reads Data.Params[0] on each access and caches nothing.
        /// </summary>
        private float Param0 => Data.Params[0];

        protected override void OnRpcApply()
        {

        }

        protected override void OnRpcRemove()
        {

        }
    }
    public class AttackDamageBook : Trait
    {
        protected override void OnRpcApply()
        {

        }

        protected override void OnRpcRemove()
        {

        }
    }
    public class AttackDamageDisk : Trait
    {
        protected override void OnRpcApply()
        {

        }

        protected override void OnRpcRemove()
        {

        }
    }
    /// <summary>
    /// Param0 and Param1 read indices 0 and 1 of Data.Params on each access, and both Rpc hooks are
    /// empty.
    /// </summary>
    public class AttackDamagePotion : Trait
    {
        private float Param0 => Data.Params[0];
        private float Param1 => Data.Params[1];

        protected override void OnRpcApply()
        {

        }

        protected override void OnRpcRemove()
        {

        }
    }
    public class AttackDamageScroll : Trait
    {
        protected override void OnRpcApply()
        {

        }

        protected override void OnRpcRemove()
        {

        }
    }
    public class AttackSpeedBook : Trait
    {
        protected override void OnRpcApply()
        {

        }

        protected override void OnRpcRemove()
        {

        }
    }
    public class AttackSpeedDisk : Trait
    {
        protected override void OnRpcApply()
        {

        }

        protected override void OnRpcRemove()
        {

        }
    }
    public class AttackSpeedPotion : Trait
    {
        private float Param0 => Data.Params[0];
        private float Param1 => Data.Params[1];

        protected override void OnRpcApply()
        {

        }

        protected override void OnRpcRemove()
        {

        }
    }
    public class AttackSpeedScroll : Trait
    {
        protected override void OnRpcApply()
        {

        }

        protected override void OnRpcRemove()
        {

        }
    }
    public class Barrel : Trait
    {
        protected override void OnRpcApply()
        {

        }

        protected override void OnRpcRemove()
        {

        }
    }
    public class BaseballBat : Trait
    {
        protected override void OnRpcApply()
        {

        }

        protected override void OnRpcRemove()
        {

        }
    }
    public class Beam : Trait
    {
        protected override void OnRpcApply()
        {

        }

        protected override void OnRpcRemove()
        {

        }
    }
    public class BeeHive : Trait
    {
        protected override void OnRpcApply()
        {

        }

        protected override void OnRpcRemove()
        {

        }
    }
    public class BigHealPotion : Trait
    {
        protected override void OnRpcApply()
        {

        }

        protected override void OnRpcRemove()
        {

        }
    }
    public class BigSword : Trait
    {
        protected override void OnRpcApply()
        {

        }

        protected override void OnRpcRemove()
        {

        }
    }
    public class BioticField : Trait
    {
        protected override void OnRpcApply()
        {

        }

        protected override void OnRpcRemove()
        {

        }
    }
    public class BlackHoleInABottle : Trait
    {
        protected override void OnRpcApply()
        {

        }

        protected override void OnRpcRemove()
        {

        }
    }
    public class Bolt : Trait
    {
        protected override void OnRpcApply()
        {

        }

        protected override void OnRpcRemove()
        {

        }
    }
    public class Bomb : Trait
    {
        protected override void OnRpcApply()
        {

        }

        protected override void OnRpcRemove()
        {

        }
    }
    public class BombBox_0 : Trait
    {
        protected override void OnRpcApply()
        {

        }

        protected override void OnRpcRemove()
        {

        }
    }
    public class BombBox_1 : Trait
    {
        protected override void OnRpcApply()
        {

        }

        protected override void OnRpcRemove()
        {

        }
    }
    public class BombBox_2 : Trait
    {
        protected override void OnRpcApply()
        {

        }

        protected override void OnRpcRemove()
        {

        }
    }
    public class BombBox_3 : Trait
    {
        protected override void OnRpcApply()
        {

        }

        protected override void OnRpcRemove()
        {

        }
    }
    public class BombBox_4 : Trait
    {
        protected override void OnRpcApply()
        {

        }

        protected override void OnRpcRemove()
        {

        }
    }
    public class BombCrate : Trait
    {
        protected override void OnRpcApply()
        {

        }

        protected override void OnRpcRemove()
        {

        }
    }
    public class BomberBomb : Trait
    {
        protected override void OnRpcApply()
        {

        }

        protected override void OnRpcRemove()
        {

        }
    }
    public class BomberMace : Trait
    {
        protected override void OnRpcApply()
        {

        }

        protected override void OnRpcRemove()
        {

        }
    }
    public class Bone : Trait
    {
        protected override void OnRpcApply()
        {

        }

        protected override void OnRpcRemove()
        {

        }
    }
    public class Boomerang : Trait
    {
        protected override void OnRpcApply()
        {

        }

        protected override void OnRpcRemove()
        {

        }
    }
    public class Bow : Trait
    {
        protected override void OnRpcApply()
        {

        }

        protected override void OnRpcRemove()
        {

        }
    }
    public class BoxerGlove : Trait
    {
        protected override void OnRpcApply()
        {

        }

        protected override void OnRpcRemove()
        {

        }
    }
    public class Branch : Trait
    {
        protected override void OnRpcApply()
        {

        }

        protected override void OnRpcRemove()
        {

        }
    }
    public class Bread : Trait
    {
        protected override void OnRpcApply()
        {

        }

        protected override void OnRpcRemove()
        {

        }
    }
    public class Brick : Trait
    {
        protected override void OnRpcApply()
        {

        }

        protected override void OnRpcRemove()
        {

        }
    }
    public class Ceramic : Trait
    {
        protected override void OnRpcApply()
        {

        }

        protected override void OnRpcRemove()
        {

        }
    }
    public class Chainsaw : Trait
    {
        protected override void OnRpcApply()
        {

        }

        protected override void OnRpcRemove()
        {

        }
    }
    public class ClownHead : Trait
    {
        protected override void OnRpcApply()
        {

        }

        protected override void OnRpcRemove()
        {

        }
    }
    public class CombatBoots : Trait
    {
        protected override void OnRpcApply()
        {

        }

        protected override void OnRpcRemove()
        {

        }
    }
    public class Consent : Trait
    {
        protected override void OnRpcApply()
        {

        }

        protected override void OnRpcRemove()
        {

        }
    }
    /// <summary>
    /// Param0 reads Data.Params[0], and its apply and remove hooks have empty bodies that skip
    /// base.
    /// </summary>
    public class Cookie : Trait
    {
        private float Param0 => Data.Params[0];

        protected override void OnRpcApply()
        {

        }

        protected override void OnRpcRemove()
        {

        }
    }
    public class Crate : Trait
    {
        protected override void OnRpcApply()
        {

        }

        protected override void OnRpcRemove()
        {

        }
    }
    /// <summary>
    /// It has two index-based accessors over Data.Params, and its hooks do no work.
    /// </summary>
    public class CriticalPotion : Trait
    {
        private float Param0 => Data.Params[0];
        private float Param1 => Data.Params[1];

        protected override void OnRpcApply()
        {

        }

        protected override void OnRpcRemove()
        {

        }
    }
    public class Crowbar : Trait
    {
        protected override void OnRpcApply()
        {

        }

        protected override void OnRpcRemove()
        {

        }
    }
    public class DevilBomb : Trait
    {
        protected override void OnRpcApply()
        {

        }

        protected override void OnRpcRemove()
        {

        }
    }
    public class DevilBone : Trait
    {
        protected override void OnRpcApply()
        {

        }

        protected override void OnRpcRemove()
        {

        }
    }
    public class DevilOhammer : Trait
    {
        protected override void OnRpcApply()
        {

        }

        protected override void OnRpcRemove()
        {

        }
    }
    public class DevilShotgun : Trait
    {
        protected override void OnRpcApply()
        {

        }

        protected override void OnRpcRemove()
        {

        }
    }
    public class DevilSlipper : Trait
    {
        protected override void OnRpcApply()
        {

        }

        protected override void OnRpcRemove()
        {

        }
    }
    public class DevilSwatter : Trait
    {
        protected override void OnRpcApply()
        {

        }

        protected override void OnRpcRemove()
        {

        }
    }
    public class DevilThrowingStar : Trait
    {
        protected override void OnRpcApply()
        {

        }

        protected override void OnRpcRemove()
        {

        }
    }
    public class Door : Trait
    {
        protected override void OnRpcApply()
        {

        }

        protected override void OnRpcRemove()
        {

        }
    }
    public class Dynamite : Trait
    {
        protected override void OnRpcApply()
        {

        }

        protected override void OnRpcRemove()
        {

        }
    }
    public class EatBox_1 : Trait
    {
        protected override void OnRpcApply()
        {

        }

        protected override void OnRpcRemove()
        {

        }
    }
    public class EatBox_2 : Trait
    {
        protected override void OnRpcApply()
        {

        }

        protected override void OnRpcRemove()
        {

        }
    }
    public class EatBox_3 : Trait
    {
        protected override void OnRpcApply()
        {

        }

        protected override void OnRpcRemove()
        {

        }
    }
    public class EatBox_4 : Trait
    {
        protected override void OnRpcApply()
        {

        }

        protected override void OnRpcRemove()
        {

        }
    }
    public class EaterJelly : Trait
    {
        protected override void OnRpcApply()
        {

        }

        protected override void OnRpcRemove()
        {

        }
    }
    public class Em12 : Trait
    {
        protected override void OnRpcApply()
        {

        }

        protected override void OnRpcRemove()
        {

        }
    }
    /// <summary>
    /// Param0 reads Data.Params[0] on each access, and its Rpc hooks are empty.
    /// </summary>
    public class EnergyDrink : Trait
    {
        private float Param0 => Data.Params[0];

        protected override void OnRpcApply()
        {

        }

        protected override void OnRpcRemove()
        {

        }
    }
    public class Excailbur : Trait
    {
        protected override void OnRpcApply()
        {

        }

        protected override void OnRpcRemove()
        {

        }
    }
    public class Exit : Trait
    {
        protected override void OnRpcApply()
        {

        }

        protected override void OnRpcRemove()
        {

        }
    }
    public class FistMuzzle : Trait
    {
        protected override void OnRpcApply()
        {

        }

        protected override void OnRpcRemove()
        {

        }
    }
        public class FlameBomb : Trait
    {
        protected override void OnRpcApply()
        {

        }

        protected override void OnRpcRemove()
        {

        }
    }
    public class FlameThrower : Trait
    {
        protected override void OnRpcApply()
        {

        }

        protected override void OnRpcRemove()
        {

        }
    }
    public class FlashBang : Trait
    {
        protected override void OnRpcApply()
        {

        }

        protected override void OnRpcRemove()
        {

        }
    }
    public class FryPan : Trait
    {
        protected override void OnRpcApply()
        {

        }

        protected override void OnRpcRemove()
        {

        }
    }
    public class GasGrenade : Trait
    {
        protected override void OnRpcApply()
        {

        }

        protected override void OnRpcRemove()
        {

        }
    }
    public class GiantHammer : Trait
    {
        protected override void OnRpcApply()
        {

        }

        protected override void OnRpcRemove()
        {

        }
    }
    public class GlassCube : Trait
    {
        protected override void OnRpcApply()
        {

        }

        protected override void OnRpcRemove()
        {

        }
    }
    public class Guitar : Trait
    {
        protected override void OnRpcApply()
        {

        }

        protected override void OnRpcRemove()
        {

        }
    }
    public class HealPotion : Trait
    {
        protected override void OnRpcApply()
        {

        }

        protected override void OnRpcRemove()
        {

        }
    }
    /// <summary>
    /// Param0 reads index 0 of Data.Params, and neither hook calls base or does anything else.
    /// </summary>
    public class HealSpellBook : Trait
    {
        private float Param0 => Data.Params[0];

        protected override void OnRpcApply()
        {

        }

        protected override void OnRpcRemove()
        {

        }
    }
    public class HellCrate : Trait
    {
        protected override void OnRpcApply()
        {

        }

        protected override void OnRpcRemove()
        {

        }
    }
    public class Highheel : Trait
    {
        protected override void OnRpcApply()
        {

        }

        protected override void OnRpcRemove()
        {

        }
    }
    public class HolyGrenade : Trait
    {
        protected override void OnRpcApply()
        {

        }

        protected override void OnRpcRemove()
        {

        }
    }
    public class HoneyBottle : Trait
    {
        protected override void OnRpcApply()
        {

        }

        protected override void OnRpcRemove()
        {

        }
    }
    public class HotPepper : Trait
    {
        protected override void OnRpcApply()
        {

        }

        protected override void OnRpcRemove()
        {

        }
    }
    public class HugeMagnet : Trait
    {
        protected override void OnRpcApply()
        {

        }

        protected override void OnRpcRemove()
        {

        }
    }
    public class IronBall : Trait
    {
        protected override void OnRpcApply()
        {

        }

        protected override void OnRpcRemove()
        {

        }
    }
    public class IronNut : Trait
    {
        protected override void OnRpcApply()
        {

        }

        protected override void OnRpcRemove()
        {

        }
    }
    public class JackInTheBox : Trait
    {
        protected override void OnRpcApply()
        {

        }

        protected override void OnRpcRemove()
        {

        }
    }
    public class Karambit : Trait
    {
        protected override void OnRpcApply()
        {

        }

        protected override void OnRpcRemove()
        {

        }
    }
    public class Katana : Trait
    {
        protected override void OnRpcApply()
        {

        }

        protected override void OnRpcRemove()
        {

        }
    }
    public class KitchenKnife : Trait
    {
        protected override void OnRpcApply()
        {

        }

        protected override void OnRpcRemove()
        {

        }
    }
    public class LaserFistMuzzle : Trait
    {
        protected override void OnRpcApply()
        {

        }

        protected override void OnRpcRemove()
        {

        }
    }
    public class Lighter : Trait
    {
        protected override void OnRpcApply()
        {

        }

        protected override void OnRpcRemove()
        {

        }
    }
    public class LightningEnergy : Trait
    {
        protected override void OnRpcApply()
        {

        }

        protected override void OnRpcRemove()
        {

        }
    }
    public class LightningInABottle : Trait
    {
        protected override void OnRpcApply()
        {

        }

        protected override void OnRpcRemove()
        {

        }
    }
    public class Lightsaber : Trait
    {
        protected override void OnRpcApply()
        {

        }

        protected override void OnRpcRemove()
        {

        }
    }
    /// <summary>
    /// Param0 reads Data.Params[0] on each access, and its Rpc hooks have empty bodies.
    /// </summary>
    public class LuckPotion : Trait
    {
        private float Param0 => Data.Params[0];

        protected override void OnRpcApply()
        {

        }

        protected override void OnRpcRemove()
        {

        }
    }
    public class Mace : Trait
    {
        protected override void OnRpcApply()
        {

        }

        protected override void OnRpcRemove()
        {

        }
    }
    public class MaceHead : Trait
    {
        protected override void OnRpcApply()
        {

        }

        protected override void OnRpcRemove()
        {

        }
    }
    /// <summary>
    /// Both Rpc hooks are empty and skip base, the same as most traits from AdrenalineField onward.
    /// </summary>
    public class MaxHealthBook : Trait
    {
        protected override void OnRpcApply()
        {

        }

        protected override void OnRpcRemove()
        {

        }
    }
}
