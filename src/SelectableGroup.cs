using System.Collections.Generic;
using R3;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// A block of UI selectables that takes input as one: the rows under it are interactable only while
/// the group, and every group above it, is enabled.
/// </summary>
public class SelectableGroup : MonoBehaviour
{
    public ReactiveProperty<bool> IsEnabled { get; } = new(true);

    private ReadOnlyReactiveProperty<bool> _isEnabledCondition;
    private readonly List<Selectable> _selectables = new();

    /// <summary>
    /// This group's own flag combined with the condition of the nearest group above it.
    /// </summary>
    public ReadOnlyReactiveProperty<bool> IsEnabledCondition
    {
        get
        {
            if (_isEnabledCondition != null)
            {
                return _isEnabledCondition;
            }
            var parentGroup = transform.parent ? transform.parent.GetComponentInParent<SelectableGroup>(true) : null;
            _isEnabledCondition = parentGroup != null
                ? IsEnabled.CombineLatest(parentGroup.IsEnabledCondition, (own, parent) => own && parent)
                    .DistinctUntilChanged().ToReadOnlyReactiveProperty()
                : IsEnabled.ToReadOnlyReactiveProperty();
            return _isEnabledCondition;
        }
    }

    private void Awake()
    {
        IsEnabledCondition.Subscribe(this, (isEnabled, state) => state.ApplyInteractable(isEnabled)).AddTo(this);
    }

    public void SetEnabled(bool isEnabled)
    {
        IsEnabled.Value = isEnabled;
    }

    /// <summary>
    /// Collects the active selectables under the group again, in hierarchy order, after rows were
    /// added or removed, and gives them the group's current state.
    /// </summary>
    public void ConnectSelectableNavigation()
    {
        _selectables.Clear();
        foreach (var selectable in GetComponentsInChildren<Selectable>())
        {
            // Proxies follow the group's condition themselves.
            if (selectable is SelectableProxy)
            {
                continue;
            }
            _selectables.Add(selectable);
        }
        ApplyInteractable(IsEnabledCondition.CurrentValue);
    }

    private void ApplyInteractable(bool isEnabled)
    {
        foreach (var selectable in _selectables)
        {
            if (selectable)
            {
                selectable.interactable = isEnabled;
            }
        }
    }
}
