/*
 * Keeps a trait element's label and animator flags in step with the trait held by the linked
 * LocalTraitUI. Start subscribes to the trait data, the game language and the local player's
 * current weapon, and every change refreshes the label through UpdateNameText. The subscriptions
 * end when this component is destroyed. Start reads LocalPlayer.Player directly, so the local
 * player must exist by then.
 */
using _02.Scripts.UI.TraitContainer;
using Data;
using Mirror;
using R3;
using Traits;
using UnityEngine;

namespace _02.Scripts.UI.TraitContainer
{
    public class TempTraitElementUI : MonoBehaviour
    {
        [SerializeField] private LocalTraitUI localTraitUI;
        [SerializeField] private LocalTraitAnimator traitAnimator;
        [SerializeField] private LanguageText nameText;
        private void Start()
        {
            localTraitUI.Data
                .Subscribe(OnTraitDataChanged)
                .AddTo(this);
            LanguageManager.ObservableLanguage
                .Subscribe(OnLanguageChanged)
                .AddTo(this);
            LocalPlayer.Player.WeaponHandler.ReactiveCurrentWeapon
                .Subscribe(OnCurrentWeaponChanged)
                .AddTo(this);
        }

        private void OnEnable()
        {
            // Reapplies the current trait each time the object is enabled; with no trait, the
            // label and animator flags stay as they were.
            if (localTraitUI.Data.Value != null)
            {
                OnTraitDataChanged(localTraitUI.Data.Value);
            }
        }

        private void OnTraitDataChanged(Trait trait)
        {
            UpdateNameText();
            // The animator is optional. The detail view opens for any trait, and the instant flag
            // is set only for Rank.Instant traits.
            if(traitAnimator) traitAnimator.IsDetailOpen = trait != null;
            if (traitAnimator)
                traitAnimator.IsInstantTrait = trait != null && trait.Data.Rank == Rank.Instant;
        }

        private void OnLanguageChanged(LanguageCode language)
        {
            UpdateNameText();
        }

        private void OnCurrentWeaponChanged(NetworkWeapon weapon)
        {
            UpdateNameText();
        }

        private void UpdateNameText()
        {
            if (!localTraitUI.Data.Value) return;
            // While a weapon is held, an Instant trait shows the weapon's formatted name instead
            // of its own; other traits, or no weapon held, show the localized NameId.
            if (LocalPlayer.Player.WeaponHandler.IsWeapon)
            {
                NetworkWeapon weapon = LocalPlayer.Player.WeaponHandler.CurrentWeapon;
                // A held-weapon state with no current weapon leaves the old label unchanged.
                if (weapon == null) return;
                if (localTraitUI.Data.Value.Data.Rank == Rank.Instant)
                {
                    nameText.Target.text = weapon.GetFormattedWeaponName();
                    return;
                }
                nameText.Target.text = LanguageManager.Text(localTraitUI.Data.Value.Data.NameId);
            }
            else
            {
                nameText.Target.text = LanguageManager.Text(localTraitUI.Data.Value.Data.NameId);
            }
        }
    }
}
