/*
 * Keeps one holder's traits in an ordered list and a set of their ids, with a capacity and
 * optional id uniqueness. AddTrait and InsertTrait run the same checks, record and link the trait,
 * and fire OnTraitAdded and a global TraitAddedEvent. They then apply the trait unless it is being
 * transferred in. RemoveTrait reverses this and, unless transferring out, removes the trait,
 * clears its owner and calls IsDisabled.DeActive.
 */
using System;
using System.Collections.Generic;
using ZLinq;
using UnityEngine;
using Utils;

namespace Traits
{
    public class TraitGroup
    {
        public event System.Action<Trait> OnTraitAdded;
        public event System.Action<Trait> OnTraitRemoved;
        
        private readonly TraitHolder _holder;
        private readonly TraitType _traitType;

        /// <summary>
        /// Traits keeps order and may repeat an id when duplicates are allowed; TraitHashSet holds
        /// each id once and backs IsExist.
        /// </summary>
        public List<Trait> Traits { get; } = new();
        public HashSet<string> TraitHashSet { get; } = new();

        public TraitGroup(TraitHolder holder, TraitType type, int maxTraitCount, bool isAllowDuplicate)
        {
            this._holder = holder;
            this._traitType = type;
            this.MaxTraitCount = maxTraitCount;
            this.IsAllowDuplicate = isAllowDuplicate;
        }

        public int MaxTraitCount { get; private set; }
        bool IsAllowDuplicate { get; }
        /// <summary>
        /// Goes negative if SetMaxTraitCount lowers the cap below the current count, e.g. cap 2
        /// with 3 traits gives -1.
        /// </summary>
        public int RemainingCount => MaxTraitCount - Traits.Count;

        public void AddTrait(Trait trait, bool isTransferFromOther = false)
        {
            if (Traits.Count >= MaxTraitCount)
            {
                throw new TraitCountExceededException(trait, "Script_TraitMaxCountExceeded");
            }

            if (!IsAllowDuplicate && TraitHashSet.Contains(trait.Data.Id))
            {
                throw new TraitAlreadyExistException(trait, "Script_TraitAlreadyOwned");
            }

            // An Instant-rank trait is refused once any non-Instant trait is held; an empty or
            // all-Instant group accepts it.
            if (Traits.AsValueEnumerable().Any(x => x.Data.Rank != Data.Rank.Instant) &&
                trait.Data.Rank == Data.Rank.Instant)
            {
                throw new OperationCanceledException();
            }

            Traits.Add(trait);
            TraitHashSet.Add(trait.Data.Id);
            trait.TraitInitializer.AddUsedFor(_holder);
            OnTraitAdded?.Invoke(trait);
            TrackingHelper.UpdateContext();

            GameEvent.Invoke(new InGameEvent.Player.TraitAddedEvent(_holder.Player, trait));
            
            // On transfer in, the trait is registered and events fire, but Apply is skipped.
            if (isTransferFromOther)
            {
                return;
            }
            
            trait.Apply();
        }
        
        public void InsertTrait(int index, Trait trait, bool isTransferFromOther = false)
        {
            if (Traits.Count >= MaxTraitCount)
            {
                throw new TraitCountExceededException(trait, "Script_TraitMaxCountExceeded");
            }

            if (!IsAllowDuplicate && TraitHashSet.Contains(trait.Data.Id))
            {
                throw new TraitAlreadyExistException(trait, "Script_TraitAlreadyOwned");
            }

            if (Traits.AsValueEnumerable().Any(x => x.Data.Rank != Data.Rank.Instant) &&
                trait.Data.Rank == Data.Rank.Instant)
            {
                throw new OperationCanceledException();
            }
            
            // A negative index appends; larger ones clamp to the end, e.g. index 9 with 3 traits
            // inserts at 3.
            int insertIndex = index >= 0 ? Math.Clamp(index, 0, Traits.Count) : Traits.Count;
            Traits.Insert(insertIndex, trait);
            
            TraitHashSet.Add(trait.Data.Id);
            trait.TraitInitializer.AddUsedFor(_holder);
            OnTraitAdded?.Invoke(trait);
            TrackingHelper.UpdateContext();
            
            GameEvent.Invoke(new InGameEvent.Player.TraitAddedEvent(_holder.Player, trait));

            if (isTransferFromOther)
            {
                return;
            }
            
            trait.Apply();
        }

        public bool RemoveTrait(Trait trait, bool isTransferToOther = false)
        {
            // Lookup is by id; List.Remove then removes the first entry equal to this trait.
            if (!TraitHashSet.Contains(trait.Data.Id))
            {
                return false;
            }

            Traits.Remove(trait);
            // The id stays in the set while another trait with it remains, e.g. two copies added
            // and one removed keeps IsExist true.
            if (!Traits.AsValueEnumerable().Any(x => x.Data.Id == trait.Data.Id))
            {
                TraitHashSet.Remove(trait.Data.Id);
            }
            trait.TraitInitializer.RemoveUsedFor(_holder);
            
            OnTraitRemoved?.Invoke(trait);
            TrackingHelper.UpdateContext();
            
            // On transfer out, the trait is only detached here; its effects, owner and disabled
            // state are left as they are.
            if (isTransferToOther)
            {
                return true;
            }
                
            trait.Remove();
            trait.SetOwner(null);
            trait.IsDisabled.DeActive(trait);
            return true;
        }

        public void SetMaxTraitCount(int maxTraitCount)
        {
            // Existing traits are kept; the new cap only affects later add and insert checks.
            MaxTraitCount = maxTraitCount;
        }

        public bool IsExist(string id) => TraitHashSet.Contains(id);
    }
}
