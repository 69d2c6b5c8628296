/*
 * Keeps one pooled slot per unit of MaxTraitCount for the local player's permanent traits: filled
 * slots live in a map keyed by trait, and empty ones sit on a stack. Adding a trait pops an empty
 * slot and assigns the trait; removing one clears the slot and pushes it back, so filled plus
 * empty matches the slot count. After every change the children are reordered: filled slots follow
 * the group's trait order, empty slots go after them, and the locked panel, when active, goes
 * last.
 */
using System.Collections.Generic;
using System.Linq;
using Cysharp.Threading.Tasks;
using Traits;
using UnityEngine;
using UnityEngine.Serialization;

/// <summary>
/// Fixed slots for the local player's traits in the permanent group. The slot count follows
/// MaxTraitCount, and filled slots sit before empty ones.
/// </summary>
public class TraitContainer : MonoBehaviour
{
 
    [SerializeField] private PermanentTraitContainerElement _traitContainerElementPrefab;
    [SerializeField] private LockedTraitUI _lockedTraitUI;

    private readonly Dictionary<Trait, PermanentTraitContainerElement> _traitContainerElements = new();
    private readonly Stack<PermanentTraitContainerElement> _emptyTraitContainerElements = new();

    private Player _player;

    private async void Awake()
    {
        _traitContainerElementPrefab.gameObject.SetActive(false);

        var player = await PlayerManager.WaitForLocalPlayerAsync();

        _player = player;
        player.TraitHolder.TraitGroups[(int)TraitType.Permanent].OnTraitAdded += OnTraitAdded;
        player.TraitHolder.TraitGroups[(int)TraitType.Permanent].OnTraitRemoved += OnTraitRemoved;
        player.TraitHolder.OnMaxTraitCountChanged += OnMaxTraitCountChanged;

        // Slots are created before the existing traits are placed, because placing a trait needs
        // an empty slot.
        OnMaxTraitCountChanged(player.TraitHolder.MaxTraitCount);

        // Fills slots for traits the player already holds.
        foreach (var trait in player.TraitHolder.TraitGroups[(int)TraitType.Permanent].Traits)
        {
            OnTraitAdded(trait);
        }
    }

    private void OnMaxTraitCountChanged(int count)
    {
        // Example: 3 filled and 2 empty slots give 5; a new count of 7 adds 2 empty slots, and a
        // count of 4 pops and releases 1 empty slot.
        var currentCount = _traitContainerElements.Count + _emptyTraitContainerElements.Count;

        if (currentCount < count)
        {
            for (var i = 0; i < count - currentCount; i++)
            {
                var element = PoolManager.Get(_traitContainerElementPrefab, transform);
                element.Trait.Value = null;
                element.gameObject.SetActive(true);
                
                _emptyTraitContainerElements.Push(element);
            }
        }
        else if (currentCount > count)
        {
            // Only empty slots are taken away, so filled slots keep their traits.
            for (var i = 0; i < currentCount - count; i++)
            {
                var element = _emptyTraitContainerElements.Pop();
                PoolManager.Release(element.gameObject);
            }
        }

        UpdateTraitContainerElements();
    }

    private void OnTraitAdded(Trait trait)
    {
        if (_traitContainerElements.ContainsKey(trait)) return;

        // Adding more traits than there are slots throws here instead of creating an extra slot.
        if (_emptyTraitContainerElements.Count <= 0) throw new System.InvalidOperationException("No empty trait container element");
        
        var element = _emptyTraitContainerElements.Pop();

        element.Trait.Value = trait;

        _traitContainerElements.Add(trait, element);

        UpdateTraitContainerElements();
    }

    private void OnTraitRemoved(Trait trait)
    {
        if (!_traitContainerElements.TryGetValue(trait, out var element)) return;
        
        // Clearing the trait switches the slot back to its empty look before it is reused.
        element.Trait.Value = null;

        _emptyTraitContainerElements.Push(element);
        _traitContainerElements.Remove(trait);

        UpdateTraitContainerElements();
    }

    private void UpdateTraitContainerElements()
    {
        // Trait 순
        if (_player != null)
        {
            // The loop index is the trait's place in the group's list, so the slot for trait i is
            // moved to sibling i. Traits without a slot are skipped, and this ordering waits until
            // the player is known.
            var addOrder = _player.TraitHolder.TraitGroups[(int)TraitType.Permanent].Traits;
            for (var i = 0; i < addOrder.Count; i++)
            {
                var trait = addOrder[i];
                if (_traitContainerElements.TryGetValue(trait, out var element))
                {
                    element.transform.SetSiblingIndex(i);
                }
            }
        }

        // 보유한 Trait 리스트보다 뒤에 있어야 함
        foreach (var emptyElement in _emptyTraitContainerElements)
        {
            // Each empty slot is moved to the end in stack order, so all of them end up after
            // every filled slot.
            emptyElement.transform.SetAsLastSibling();
        }
        
        if (_lockedTraitUI != null && _lockedTraitUI.gameObject.activeSelf)
        {
            _lockedTraitUI.transform.SetAsLastSibling();
        }
    }

    private void OnDestroy()
    {
        var player = PlayerManager.LocalPlayer;
        if (player != null)
        {
            player.TraitHolder.TraitGroups[(int)TraitType.Permanent].OnTraitAdded -= OnTraitAdded;
            player.TraitHolder.TraitGroups[(int)TraitType.Permanent].OnTraitRemoved -= OnTraitRemoved;
            player.TraitHolder.OnMaxTraitCountChanged -= OnMaxTraitCountChanged;
        }
    }
}
