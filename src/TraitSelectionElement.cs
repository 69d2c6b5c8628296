using Traits;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// One choice of the item trait panel: clicking it checks the owner's trait count and selects its
/// trait through the local player's ItemTraitSelection.
/// </summary>
public class TraitSelectionElement : MonoBehaviour
{
    [SerializeField] private Button button;
    [SerializeField] private Trait trait;

    private ItemTraitSelection _itemTraitSelection;

    public void Initialize(ItemTraitSelection itemTraitSelection)
    {
        _itemTraitSelection = itemTraitSelection;
        button.onClick.RemoveListener(OnClick);
        button.onClick.AddListener(OnClick);
    }

    private void OnClick()
    {
        _itemTraitSelection.CheckTraitSelection();
        _itemTraitSelection.TraitSelected(trait);
    }
}
