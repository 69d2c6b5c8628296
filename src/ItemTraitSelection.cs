/*
 * Keeps the trait holder of the Player on the same object and passes each chosen trait to
 * subscribers through OnTraitSelected; CheckTraitSelection only logs a message once permanent
 * traits reach the holder's maximum.
 */
using System;
using Mirror;
using Traits;
using UnityEngine;

public class ItemTraitSelection : NetworkBehaviour
{
    private TraitHolder _traitHolder;

    private void Awake()
    {
        if (TryGetComponent(out Player player))
        {
            _traitHolder = player.TraitHolder;
        }
    }

    public void CheckTraitSelection()
    {
        if (_traitHolder != null && _traitHolder.GetTraitCount(TraitType.Permanent) >= _traitHolder.MaxTraitCount)
        {
            Debug.Log("최대 특성 개수를 초과했습니다.");
        }
    }

    public void TraitSelected(Trait trait)
    {
        OnTraitSelected?.Invoke(trait);
    }

    public event Action<Trait> OnTraitSelected;
}
