/*
 * Gives one random trait to each newly registered weapon that has no trait initializers, for as
 * long as the stigma is active. The item-registered event starts an async task. After waiting one
 * second, the task checks registration and item type again, then picks a trait from all database
 * traits outside the Instant, Dark and King ranks.
 */
using Cysharp.Threading.Tasks;
using Data;
using Data.Traits;
using Enums;
using CyvaVan.Data;
using Traits;
using ZLinq;

namespace Stigma.Implementation
{
    public class PotentialBloom : DayFloorStigma
    {
        protected override string UpgradeId => "Stigma_PotentialBloom";
        protected override int DurationInDays => (int)Data.Params[0];

        protected override void OnCmdApply()
        {
            ItemManager.OnItemRegistered += OnItemRegistered;
        }

        private void OnItemRegistered(Item item)
        {
            AddTraitAsync(item).Forget();
        }

        private static async UniTask AddTraitAsync(Item item)
        {
            await UniTask.Delay(1000);
            // All checks run after the wait, so an item that is unregistered within that second is
            // skipped.
            if (!ItemManager.IsRegistered(item)) return;

            if (!item.Type.HasFlagNonAlloc(ItemType.Weapon)) return;
            // Weapons that already have trait initializers keep them and receive nothing more.
            if (item.TraitInitializers.Count > 0) return;

            global::Data.Traits.Trait trait = Database.GetAll<global::Data.Traits.Trait>().Where(t => t.Rank != Rank.Instant && t.Rank != Rank.Dark && t.Rank != Rank.King).RandomPick();
            if (trait == null) return;

            item.AddTrait(TraitManager.CreateTrait(trait));
        }

        protected override void OnCmdRemove()
        {
            // This unsubscribes the same method group. A task that is already waiting still
            // finishes, even after removal.
            ItemManager.OnItemRegistered -= OnItemRegistered;
        }

        public override bool Weaved() => true;
    }
}
