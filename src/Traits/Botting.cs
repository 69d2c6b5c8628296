/*
 * On the server, spawns a pooled network BottingBrain for the player, initialized with the attack
 * speed and damage multipliers, plus a second brain while the player also has the MultiMelee
 * trait. Trait add and remove events create and release that second brain. Weapon changes activate
 * the trait when a melee weapon is equipped and deactivate it when one is unequipped. Server-side
 * removal releases the brains and unsubscribes; client-side removal only drops the references.
 */
using System;
using Data.Weapons;
using CyvaVan.Instance;
using CyvaVan.Util;

namespace Traits
{
    public class Botting : Trait
    {
        private readonly LazyResource<UnityEngine.GameObject> _bottingBrainPrefab =
            new("Network/Traits/BottingBrain");

        private float AttackSpeedMultiplier => Data.Params[0];
        private float AttackDamageMultiplier => Data.Params[1];

        private BottingBrain _bottingBrain;
        private BottingBrain _bottingBrain2;

        private bool _isMeleeWeaponEquipped;

        public BottingBrain Brain => _bottingBrain;

        protected override void OnCmdApply()
        {
            _bottingBrain =
                NetworkPoolManager.Get<UnityEngine.GameObject>(_bottingBrainPrefab.Value)
                    .GetComponent<BottingBrain>();
            _bottingBrain.RpcInitialize(Player, AttackSpeedMultiplier, AttackDamageMultiplier);

            Player.WeaponHandler.OnWeaponChanged += OnWeaponChanged;

            Player.TraitHolder.OnTraitAddedEvent += OnTraitAdded;
            Player.TraitHolder.OnTraitRemovedEvent += OnTraitRemoved;

            // Covers a MultiMelee trait gained before this one, which the trait-added event would
            // not report.
            if (Player.TraitHolder.TryGetTrait<MultiMelee>(out _))
                SpawnSecondBrain();
            
            // Runs the weapon check for the current weapon; because the flag starts false, a
            // non-melee starting weapon triggers nothing.
            OnWeaponChanged(Player.WeaponHandler.CurrentWeapon);
        }

        private void OnTraitAdded(Trait trait)
        {
            if (trait is MultiMelee)
                SpawnSecondBrain();
        }

        private void OnTraitRemoved(Trait trait)
        {
            if (trait is MultiMelee)
                ReleaseSecondBrain();
        }

        private void SpawnSecondBrain()
        {
            // Keeps a repeated MultiMelee event from spawning another brain.
            if (_bottingBrain2 != null)
                return;

            _bottingBrain2 =
                NetworkPoolManager.Get<UnityEngine.GameObject>(_bottingBrainPrefab.Value)
                    .GetComponent<BottingBrain>();
            _bottingBrain2.RpcInitialize(Player, AttackSpeedMultiplier, AttackDamageMultiplier);
        }

        private void ReleaseSecondBrain()
        {
            if (_bottingBrain2 == null)
                return;

            _bottingBrain2.RpcRelease();
            NetworkPoolManager.Release(_bottingBrain2);
            _bottingBrain2 = null;
        }

        private void OnWeaponChanged(NetworkWeapon weapon)
        {
            var isMeleeWeapon = weapon.Data.Type.HasFlagNonAlloc(WeaponType.Melee);
            // Only changes between melee and non-melee fire, so swapping one melee weapon for
            // another keeps the trait active without repeat triggers.
            if (isMeleeWeapon != _isMeleeWeaponEquipped)
            {
                _isMeleeWeaponEquipped = isMeleeWeapon;

                if (isMeleeWeapon)
                    TriggerActivateTraitServer(true);
                else
                    TriggerDeactivateTraitServer();
            }
        }

        /// <summary>
        /// Fills the first slot, then the second. A brain already held stays in its slot, and a
        /// third distinct brain is ignored.
        /// </summary>
        public void RegisterBrain(BottingBrain brain)
        {
            if (_bottingBrain == null || _bottingBrain == brain)
                _bottingBrain = brain;
            else if (_bottingBrain2 == null || _bottingBrain2 == brain)
                _bottingBrain2 = brain;
        }

        protected override void OnRpcRemove()
        {
            _bottingBrain = null;
            _bottingBrain2 = null;
        }

        protected override void OnCmdRemove()
        {
            // The first brain is released without a null check, so it relies on OnCmdApply having
            // created it.
            _bottingBrain.RpcRelease();
            NetworkPoolManager.Release(_bottingBrain);

            ReleaseSecondBrain();

            Player.WeaponHandler.OnWeaponChanged -= OnWeaponChanged;

            Player.TraitHolder.OnTraitAddedEvent -= OnTraitAdded;
            Player.TraitHolder.OnTraitRemovedEvent -= OnTraitRemoved;
        }
    }
}
