/*
 * Initialize must set the holder before UpdateUI runs. UpdateUI rebuilds the list as the holder's
 * permanent traits that the camp lists as upgradeable for that holder, and fits the cards to that
 * list. Show then reveals the cards one per frame. Clicking a card sends its index to the server,
 * where Select upgrades the trait at that index of the server's own list.
 */
using System.Collections.Generic;
using Cysharp.Threading.Tasks;
using Mirror;
using Traits;
using UnityEngine;
using ZLinq;

/// <summary>
/// One player's row on the camp screen: a card for each of their traits the camp can upgrade now.
/// Only the king may pick (or the server picks one at random on timeout); the pick asks the camp
/// to upgrade that trait.
/// </summary>
public class UpgradeTraitGroup : NetworkBehaviour
{
    [SerializeField] private UpgradeCamp upgradeCamp;
    [SerializeField] private CampTraitUI elementPrefab;

    private readonly List<CampTraitUI> _elements = new();
    private readonly List<Trait> _traits = new();
    private TraitHolder _holder;

    public int Count => _traits.Count;
    public bool HasEvolvableTraits => _traits.Count > 0;

    public void Initialize(TraitHolder holder) => _holder = holder;

    public void UpdateUI()
    {
        _traits.Clear();
        // With no holder, or no entry for it in the camp, the list stays empty and every card is
        // hidden.
        if (_holder != null && upgradeCamp.UpgradeAvailableTraits.TryGetValue(_holder, out var available))
            _traits.AddRange(_holder.PermanentTraits.Where(available.Contains).ToList());

        while (_elements.Count < _traits.Count) _elements.Add(Instantiate(elementPrefab, transform));
        // Cards are only ever added, never destroyed, and spare ones stay hidden for reuse.
        for (var i = 0; i < _elements.Count; i++)
        {
            var shown = i < _traits.Count;
            _elements[i].gameObject.SetActive(shown);
            if (!shown) continue;
            // Each pass takes its own copy, so each card's callback sends its own index rather
            // than the loop's last value.
            var index = i;
            _elements[i].campTraitCardUI.Data.Value = _traits[i].Data;
            _elements[i].OnSubmitEvent = () => CmdSelect(index);
        }
    }

    public async UniTask Show()
    {
        var isKing = PlayerManager.Daddy != null && PlayerManager.Daddy.isLocalPlayer;
        for (var i = 0; i < _traits.Count; i++)
        {
            _elements[i].gameObject.SetActive(true);
            _elements[i].SetInteractable(isKing);
            await UniTask.Yield(destroyCancellationToken);
        }
    }

    public void SetInteractable(bool value)
    {
        foreach (var element in _elements) element.SetInteractable(value);
    }

    [Server]
    public void SelectRandomElement()
    {
        if (_traits.Count > 0) Select(Random.Range(0, _traits.Count));
    }

    [Command(requiresAuthority = false)]
    private void CmdSelect(int index) => Select(index);

    private void Select(int index)
    {
        // Any client may send the index, so one outside the server's list is dropped.
        if (index < 0 || index >= _traits.Count) return;
        upgradeCamp.UpgradeTrait(_holder, _traits[index]);
    }
}
