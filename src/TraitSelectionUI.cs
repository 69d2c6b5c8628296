/*
 * Wires the local player's ItemTraitSelection to a sliding trait selection panel. After the local
 * player is initialized, every TraitSelectionElement under the container, inactive ones included,
 * receives that component. Each selection event counts _selectionCount down, and reaching zero
 * slides the panel off screen.
 */
using Cysharp.Threading.Tasks;
using DG.Tweening;
using UnityEngine;

public class TraitSelectionUI : MonoBehaviour
{
    private ItemTraitSelection _itemTraitSelection;
    [SerializeField] private Transform traitSelectionElementContainer;
    
    private RectTransform _rectTransform;
    
    private int _selectionCount;
    
    private void Awake()
    {
        _rectTransform = transform as RectTransform;

        // Starts the panel one panel-width to the right of its anchor, which is the same position
        // HideUI tweens back to.
        _rectTransform.anchoredPosition = new Vector2(_rectTransform.rect.width, 0);

        PlayerManager.OnLocalPlayerInitialized += HandleLocalPlayerInitialized;
    }

    private void HandleLocalPlayerInitialized()
    {
        _itemTraitSelection = LocalPlayer.Player.GetComponent<ItemTraitSelection>();

        if (_itemTraitSelection == null)
        {
            throw new MissingComponentException("ItemTraitSelection");
        }

        var traitSelectionElements = traitSelectionElementContainer.GetComponentsInChildren<TraitSelectionElement>(true);
        foreach (var traitSelectionElement in traitSelectionElements)
        {
            traitSelectionElement.Initialize(_itemTraitSelection);
        }

        _itemTraitSelection.OnTraitSelected += OnItemTraitSelected;
    }

    private void OnDestroy()
    {
        PlayerManager.OnLocalPlayerInitialized -= HandleLocalPlayerInitialized;
        if (_itemTraitSelection != null)
        {
            _itemTraitSelection.OnTraitSelected -= OnItemTraitSelected;
        }
    }

    private void OnItemTraitSelected(Traits.Trait trait)
    {
        // The hide runs only when a decrement lands exactly on zero, and the tween is cancelled if
        // this object is destroyed.
        _selectionCount--;
        if (_selectionCount == 0)
        {
            HideUI().Forget();
        }
    }

    private void ShowUI()
    {
        _rectTransform.DOAnchorPosX(-20, 0.5f);
    }

    private async UniTask HideUI()
    {
        await _rectTransform.DOAnchorPosX(_rectTransform.rect.width, 0.5f)
            .WithCancellation(destroyCancellationToken);
    }
}
