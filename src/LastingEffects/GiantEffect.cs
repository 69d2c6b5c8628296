/*
 * Makes an entity giant for a duration, scaled by a grow factor. On the server it scales attack
 * damage and max health, slows movement and attack speed, and resizes the entity. For players it
 * also adds armor (non-AI only), changes the local camera size, drops a held weapon, widens pickup
 * range, locks melee, ranged and gravity-bullet weapons, and grants a max-hit bonus only while
 * bare-handed. Both apply paths do nothing while a ShrinkedEffect is present, and UpdateEffect
 * retries them later. Removal undoes the modifiers, scale, subscriptions, range and lock, and
 * turns the hand trail back on.
 */
using System.Linq;
using Data.Weapons;
using CyvaVan.Data;
using CyvaVan.Util.Preset;
using Mirror;
using Mirror.Components;
using NonBehaviourCoroutine;
using UnityEngine;

namespace LastingEffects
{
    public class GiantEffect : LastingEffect
    {
        /// <summary>
        /// _isApplied guards server removal and lets UpdateEffect apply late. _isRpcApplied does
        /// the same on the client. _maxHitApplied stops the bare-hand bonus from being added twice.
        /// </summary>
        private bool _isApplied;
        private bool _isRpcApplied;
        private bool _maxHitApplied;

        private string ID => "StatusEffect_Giant_28";

        public GiantEffect()
        {
        }

        public GiantEffect(Entity attacker, float duration, float growFactor)
        {
            SetParameters(Database.Search<Data.StatusEffect>(ID), attacker, duration, new[] { growFactor });
        }

        private float GrowFactor => Parameters[0];

        public override void OnCmdApply()
        {
            if (Holder == null) return;
            // Skipped while shrunk. _isApplied stays false, so UpdateEffect keeps calling this
            // until no ShrinkedEffect remains.
            if (Holder.Effects.Any(e => e is ShrinkedEffect)) return;
            base.OnCmdApply();

            _isApplied = true;

            var oldAttack = Holder.Entity.Stat.AttackDamage.BaseValue;

            // The additive bonus makes the total equal base × GrowFactor × 2. For base 10 and
            // factor 1.5: 10 × 1.5 × 2 − 10 = 20, for a total of 30.
            var attackDamage = Holder.Entity.Stat.AttackDamage.BaseValue * GrowFactor * 2 - oldAttack;

            Holder.Entity.Stat.AttackDamage.AddStatModifier(new StatModifierAdditive(this, attackDamage));
            // Move speed is multiplied by 1 / (GrowFactor × 0.5), so factor 2 leaves it at 1 and
            // factor 4 halves it. Attack speed is multiplied by 1 / GrowFactor.
            Holder.Entity.Stat.MoveSpeed.AddStatModifier(new StatModifierMultiplicative(this, 1 / (GrowFactor * 0.5f)));
            Holder.Entity.Stat.AttackSpeed.AddStatModifier(new StatModifierMultiplicative(this, 1 / GrowFactor));

            var oldMaxHealth = Holder.Entity.Stat.MaxHealth.BaseValue;

            var newTotalMaxHealth = Holder.Entity.Stat.MaxHealth.BaseValue * GrowFactor;
            var healthDiff = newTotalMaxHealth - oldMaxHealth;
            // Max health gains base × (GrowFactor − 1), so 100 with factor 1.5 adds 50. Current
            // health is not changed here.
            Holder.Entity.Stat.MaxHealth.AddStatModifier(new StatModifierAdditive(this, healthDiff));

            Holder.Entity.ScaleController.ChangeScale(Vector3.one * GrowFactor, this, order: 2);

            if (Holder.Entity is Player player)
            {
                // Armor
                if (player.PlayerController.PlayerType != PlayerType.AI)
                    Holder.Entity.Stat.Armor.AddStatModifier(new StatModifierAdditive(this, 20));

                // Zoom
                if (player.isLocalPlayer)
                    Define.CinemachineCamera?.OrthographicSizeValue.AddCalculator(
                        new LocalCalculatedValue.Calculator(this, 2 / GrowFactor * 1.2f, CalculateTypeEnum.Multiply),
                        0.5f);

                // Drop weapons
                if (player.ItemHolder.IsHoldingItem &&
                    player.ItemHolder.HoldingItem.Data.Type.HasAnyFlag(global::Data.ItemType.Weapon))

                {
                    player.ItemHolder.HoldingItem.Drop();
                    NetworkSingleton<NPCTextManager>.Instance.CreateNPCText(player.CenterPos,
                        new LanguageNetworkString("Script_GiantCurse"), 2f, NPCTextType.Normal);
                }

                // Trail

                player.Attack.HandWeapon.isTrail = false;

                // Stat

                player.WeaponHandler.OnWeaponChanged += OnWeaponChangedForMaxHit;

                // Weapon switches and held-item changes both re-check the bare-hand bonus. Both
                // handlers are unsubscribed in OnCmdRemove.
                player.ItemHolder.OnHoldItemChangedEvent += OnHoldItemChangedForMaxHit;

                // Evaluates the bonus once for the weapon state at the moment of applying.
                CheckWeaponForMaxHit(player);


                // Multiplied here and divided by the same factor on removal, which leaves any
                // other multiplier applied in between in place.
                player.ItemHolderController.PickUpRangeMultiplier *= GrowFactor;

                player.RpcLockWeapon(ID, WeaponType.Melee | WeaponType.Ranged | WeaponType.GravityBullet);
            }
        }


        public override void OnRpcApply()
        {
            if (Holder == null) return;
            if (Holder.Effects.Any(e => e is ShrinkedEffect)) return;
            _isRpcApplied = true;
            base.OnRpcApply();
            if (Holder.Entity is Player player) player.Attack.HandWeapon.isTrail = false;
        }

        public override void OnCmdRemove()
        {
            base.OnCmdRemove();
            // There is nothing to undo if application was skipped, for example because the holder
            // was shrunk the whole time.
            if (!_isApplied) return;
            // One call removes every stat modifier this effect added, including the non-AI armor.
            Holder.Entity.Stat.RemoveStatModifiersFromSource(this);
            _isApplied = false;

            Holder.Entity.ScaleController.UndoScaleSource(this);

            var oldHealthRatio = Holder.Entity.Health / Holder.Entity.Stat.MaxHealth.Value;

            if (Holder.Entity is Player player)
            {
                // Zoom

                if (player.isLocalPlayer)
                    Define.CinemachineCamera?.OrthographicSizeValue.RemoveCalculatorFromSource(this, 0.6f);

                // Stat
                player.WeaponHandler.OnWeaponChanged -= OnWeaponChangedForMaxHit;

                player.ItemHolder.OnHoldItemChangedEvent -= OnHoldItemChangedForMaxHit;

                player.PlayerStat.MaxHitMultiplier.RemoveStatModifierFromSource(this);
                _maxHitApplied = false;


                // Trail
                player.Attack.HandWeapon.SetPunchEffect(null);
                player.Attack.HandWeapon.isTrail = true;

                Holder.Entity.Health = Holder.Entity.Stat.MaxHealth.Value * oldHealthRatio;

                // Reverses the pickup-range multiplication done on apply.
                player.ItemHolderController.PickUpRangeMultiplier /= GrowFactor;

                player.RpcUnLockWeapon(ID);
            }
        }

        public override void OnRpcRemove()
        {
            base.OnRpcRemove();

            if (Holder.Entity is Player player)
            {
                player.Attack.HandWeapon.SetPunchEffect(null);
                player.Attack.HandWeapon.isTrail = true;
            }
        }

        private void OnWeaponChangedForMaxHit(NetworkWeapon weapon)
        {
            if (Holder?.Entity is Player player)
                CheckWeaponForMaxHit(player);
        }

        private void OnHoldItemChangedForMaxHit(object sender, HoldItemChangedEventArgs e)
        {
            // Changes to an item whose behaviour is a WeaponItemEvent are ignored by this handler.
            if (e.Item?.EventBehaviour is WeaponItemEvent)
                return;

            if (Holder?.Entity is Player player)
                CheckWeaponForMaxHit(player);
        }

        private void CheckWeaponForMaxHit(Player player)
        {
            var weapon = player.WeaponHandler.CurrentWeapon;
            if (!weapon) return;
            // The +20 max-hit modifier applies only with the "Item_Hand" weapon and no held item.
            // Any other state removes it if present.
            if (weapon.Data.Id == "Item_Hand" && !player.ItemHolder.IsHoldingItem)
            {
                if (_maxHitApplied == false)
                {
                    player.PlayerStat.MaxHitMultiplier.AddStatModifier(new StatModifierAdditive(this, 20));
                    _maxHitApplied = true;
                }
            }
            else
            {
                if (_maxHitApplied)
                {
                    player.PlayerStat.MaxHitMultiplier.RemoveStatModifierFromSource(this);
                    _maxHitApplied = false;
                }
            }
        }

        public override void UpdateEffect()
        {
            base.UpdateEffect();

            // Retries each update until application succeeds. The server part runs only while the
            // server is active.
            if (!_isApplied && NetworkServer.active) OnCmdApply();
            if (!_isRpcApplied) OnRpcApply();
        }
    }
}
