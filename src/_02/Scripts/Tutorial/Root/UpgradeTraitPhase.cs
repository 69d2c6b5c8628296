using Data;
using Data.Traits;
using CyvaVan.Data;
using _02.Scripts.Tutorial;
using Traits;
using Trait = Traits.Trait;

namespace _02.Scripts.Tutorial.Root
{
    /// <summary>
    /// Ends when an Epic or King trait is added to the permanent trait group. Other ranks are
    /// ignored.
    /// </summary>
    public class UpgradeTraitPhase : StringPhase
    {
        private global::Player _player;
        
        protected override void OnStartPhase()
        {
            _player = LocalPlayer.Player;
            // Assumes TraitGroups has at least two entries.
            _player.TraitHolder.TraitGroups[(int)TraitType.Permanent].OnTraitAdded += OnTraitAdded;
        }

        private void OnTraitAdded(Trait trait)
        {
            if (trait.Data.Rank is not (Rank.Epic or Rank.King))
                return; 
            
            EndPhase();
        }

        protected override void OnEndPhase()
        {
            if (_player != null)
            {
                _player.TraitHolder.TraitGroups[(int)TraitType.Permanent].OnTraitAdded -= OnTraitAdded;
            }
        }
    }
}
