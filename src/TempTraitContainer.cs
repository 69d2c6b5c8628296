/*
 * Keeps one pooled card per trait in the local player's temporary group, keyed by the trait
 * itself, and publishes the card count through ElementCount. Subscription waits for the local
 * player, so traits added before it resolves get no card. Removal takes the card out of the map
 * and updates the count before the card goes back to the pool.
 */
using System.Collections.Generic;
using Cysharp.Threading.Tasks;
using R3;
using UnityEngine;

/// <summary>
/// Grows and shrinks one card per trait in the temporary group and publishes the count for layout.
/// </summary>
public class TempTraitContainer : MonoBehaviour
{
    public readonly ReactiveProperty<int> ElementCount = new (0);

    [SerializeField]
    private TraitContainerElement traitContainerElementPrefab;

    private readonly Dictionary<Traits.Trait, TraitContainerElement> _traitContainerElements = new();

    private async void Awake()
    {
        // Hides the template; each card is activated only after its trait is set.
        traitContainerElementPrefab.gameObject.SetActive(false);

        var player = await PlayerManager.WaitForLocalPlayerAsync();

        player.TraitHolder.TraitGroups[(int)Traits.TraitType.Temporary].OnTraitAdded += OnTraitAdded;
        player.TraitHolder.TraitGroups[(int)Traits.TraitType.Temporary].OnTraitRemoved += OnTraitRemoved;
    }

    private void OnTraitAdded(Traits.Trait trait)
    {
        // Repeated add events for the same trait are ignored, so each trait has at most one card.
        if (_traitContainerElements.ContainsKey(trait)) return;
        
        var element = PoolManager.Get(traitContainerElementPrefab, transform);
        // The trait is set before activation so that the card's OnEnable replays this trait into
        // the animator.
        element.Trait.Value = trait;
        element.gameObject.SetActive(true);

        _traitContainerElements.Add(trait, element);
        
        UpdateTraitContainerElements();
    }

    private void OnTraitRemoved(Traits.Trait trait)
    {
        if (!_traitContainerElements.TryGetValue(trait, out var element)) return;
        
        _traitContainerElements.Remove(trait);
        UpdateTraitContainerElements();
        PlayRemoveAndReleaseAsync(element).Forget();
    }

    // async 는 가비지 발생
    private async UniTaskVoid PlayRemoveAndReleaseAsync(TraitContainerElement element)
    {
        PoolManager.Release(element.gameObject);
    }

    private void UpdateTraitContainerElements()
    {
        ElementCount.Value = _traitContainerElements.Count;
    }

    private void OnDestroy()
    {
        // Unsubscribes and releases the cards only while a local player exists.
        var player = PlayerManager.LocalPlayer;
        if (player != null)
        {
            player.TraitHolder.TraitGroups[(int)Traits.TraitType.Temporary].OnTraitAdded -= OnTraitAdded;
            player.TraitHolder.TraitGroups[(int)Traits.TraitType.Temporary].OnTraitRemoved -= OnTraitRemoved;
            foreach (var element in _traitContainerElements.Values)
            {
                PoolManager.Release(element.gameObject);
            }
            _traitContainerElements.Clear();
        }
    }
}
