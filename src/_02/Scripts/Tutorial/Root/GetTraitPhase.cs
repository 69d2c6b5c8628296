/*
 * Tutorial step that spawns a badge-dependent weapon carrying the Charge trait, then runs the
 * pick-up and eat sub-phases on it.
 */
using Traits;
using Badges;
using CyvaVan.Data;
using UnityEngine;
using Trait = Data.Traits.Trait; 

namespace _02.Scripts.Tutorial.Root
{
    public class GetTraitPhase : PhaseQueue, IRootPhase, IUIPhase
    {
        [SerializeField] private string phaseName = "Phase_GetTrait";
        [SerializeField] private PickupPhase pickupPhase;
        [SerializeField] private EatTargetPhase eatTargetPhase;
        private Item _weapon;

        public string RootPhaseName => phaseName;

        protected override void OnStartPhase()
        {
            // With TutorialMeleeBox applied the weapon is Item_Bone; otherwise it is
            // Item_HighHeel.
            string traitItemName = NetworkSingleton<BadgeHolder>.Instance.IsApplied<TutorialMeleeBox>()
                ? "Item_Bone"
                : "Item_HighHeel";
            
            _weapon = Database
                .Search<global::Data.Items.Item>(traitItemName)
                .Spawn(new Vector2(3.46f, -0.72f), Quaternion.identity);

            _weapon.AddTrait(TraitManager.CreateTrait(Database.Search<Trait>("Trait_Charge")));

            // Both sub-phases target the same item, so the eat step acts on the weapon just picked
            // up.
            pickupPhase.target = _weapon;
            eatTargetPhase.target = _weapon;
            RunPhaseQueue(pickupPhase, eatTargetPhase);
        }

        /// <summary>
        /// Nothing is cleaned up here, and the weapon stays after the step ends.
        /// </summary>
        protected override void OnEndPhase()
        {
        }
    }
}
