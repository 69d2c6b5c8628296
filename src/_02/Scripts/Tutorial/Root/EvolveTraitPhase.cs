/*
 * Tutorial step that makes sure the local player is above level 1, spawns a weapon carrying the
 * Charge trait, and runs the pick-up, eat and trait-upgrade sub-phases on it in order.
 */
using Traits;
using Badges;
using CyvaVan.Data;
using UnityEngine;
using Trait = Data.Traits.Trait; 

namespace _02.Scripts.Tutorial.Root
{
    public class EvolveTraitPhase : PhaseQueue, IRootPhase, IUIPhase
    {
        [SerializeField] private string phaseName = "Phase_TraitEvolution";
        [SerializeField] private PickupPhase pickupPhase;
        [SerializeField] private EatTargetPhase eatTargetPhase;
        [SerializeField] private UpgradeTraitPhase upgradeTraitPhase;
        private Item _weapon;
        private global::Player _player;

        public string RootPhaseName => phaseName;

        protected override void OnStartPhase()
        {
            _player = LocalPlayer.Player;

            // Only one LevelUp call is made here, for any starting level at or below 1.
            if (_player.PlayerLevel.Level <= 1)
            {
                _player.PlayerLevel.LevelUp();
            }
            
            // Which weapon spawns depends on whether the TutorialMeleeBox badge is applied. Both
            // choices get the same trait.
            string traitItemName = NetworkSingleton<BadgeHolder>.Instance.IsApplied<TutorialMeleeBox>()
                ? "Item_Bone"
                : "Item_HighHeel";
            
            _weapon = Database
                .Search<global::Data.Items.Item>(traitItemName)
                .Spawn(new Vector2(2.3f, -1.7f), Quaternion.identity);

            _weapon.AddTrait(TraitManager.CreateTrait(Database.Search<Trait>("Trait_Charge")));

            pickupPhase.target = _weapon;
            eatTargetPhase.target = _weapon;
            RunPhaseQueue(pickupPhase, eatTargetPhase, upgradeTraitPhase);
        }

        /// <summary>
        /// The spawned weapon is left in place when the step ends.
        /// </summary>
        protected override void OnEndPhase()
        {
        }
    }
}
