/*
 * Displays one selectable trait card for an evolution choice and reports which card was submitted.
 * ShowAsync loads the trait data, stores the caller's callback and plays the show animation.
 * HideAsync and OnSelectedAsync turn interaction off and play their animations. All three first
 * call Cancel on one shared cancellation source, and each ends or begins by resetting the
 * selectable.
 */
using System;
using Cysharp.Threading.Tasks;
using CyvaVan.Util;
using UnityEngine;
using TraitData = Data.Traits.Trait;
using Trait = Traits.Trait;

public class EvolutionSelectUI : MonoBehaviour
{
  private readonly LazyResource<TraitCardSpriteData> _traitCardSpriteData = new("SO/TraitCardSpriteData");

  private TraitUI _traitUI;
  private TraitCardUI _traitCardUI;

  public UISelectable UISelectable { get; private set; }

  private TraitData _trait;
  private CancellationSource _cancellationSource;
  private Action<int> _selectCallback;

  private void Awake()
  {
    _traitUI = GetComponent<TraitUI>();
    _traitCardUI = GetComponent<TraitCardUI>();
    UISelectable = GetComponent<UISelectable>();
    UISelectable.OnSubmitEvent += OnSelected;
    // Built from the destroy token, and shared by the show, hide and select animations.
    _cancellationSource = new CancellationSource(destroyCancellationToken);
    ResetUI();
  }

  public async UniTask OnSelectedAsync()
  {
    _cancellationSource.Cancel();

    UISelectable.SetInteractable(false);
    await UISelectable.SelectAnimation(_cancellationSource);

    ResetUI();
  }

  private void ResetUI()
  {
    UISelectable.ResetUI();
  }

  private void OnEnable()
  {
    ResetUI();
  }

  public async UniTask HideAsync()
  {
    _cancellationSource.Cancel();

    if (UISelectable.IsInteractable()) UISelectable.SetInteractable(false);
    await UISelectable.HideAnimation(_cancellationSource);

    ResetUI();
  }

  public async UniTask ShowAsync(Action<int> callback, TraitData upgrade, bool showPulse = false)
  {
    // Cancel comes before the reset, so any animation still running from an earlier call is told
    // to stop before new data arrives.
    _cancellationSource.Cancel();
    ResetUI();

    if (_traitCardUI != null)
      _traitCardUI.ShouldPulse = showPulse;

    ApplyUpgradeData(upgrade);
    _selectCallback = callback;
    await UISelectable.ShowAnimation(_cancellationSource);
  }
  private void ApplyUpgradeData(TraitData trait)
  {
    _trait = trait;
    _traitUI.Data.Value = trait;
  }

  private void OnSelected()
  {
    // Before any ShowAsync the callback is null, so a submit does nothing. After that the card
    // reports its position among its parent's children, so callers match a choice by card order.
    _selectCallback?.Invoke(transform.GetSiblingIndex());
  }
}
