using System.Linq;
using R3;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// A group of selectables (a menu, a popup) that is switched on and off as one. A group inside
/// another group is enabled only while the outer one is too.
/// </summary>
public class SelectableGroup : MonoBehaviour
{
    public readonly ReactiveProperty<bool> IsEnabled = new(true);
    private ReadOnlyReactiveProperty<bool> _isEnabledCondition;

    public ReadOnlyReactiveProperty<bool> IsEnabledCondition => _isEnabledCondition ??= CreateCondition();

    private ReadOnlyReactiveProperty<bool> CreateCondition()
    {
        var parent = transform.parent ? transform.parent.GetComponentInParent<SelectableGroup>(true) : null;
        return parent
            ? IsEnabled.CombineLatest(parent.IsEnabledCondition, (self, outer) => self && outer).ToReadOnlyReactiveProperty()
            : IsEnabled;
    }

    public void SetEnabled(bool isEnabled) => IsEnabled.Value = isEnabled;

    /// <summary>Links the active selectables, in hierarchy order, for up/down navigation.</summary>
    public void ConnectSelectableNavigation()
    {
        var selectables = GetComponentsInChildren<Selectable>().Where(x => x.IsInteractable()).ToArray();
        for (var i = 0; i < selectables.Length; i++)
        {
            selectables[i].navigation = new Navigation
            {
                mode = Navigation.Mode.Explicit,
                selectOnUp = i > 0 ? selectables[i - 1] : null,
                selectOnDown = i < selectables.Length - 1 ? selectables[i + 1] : null,
            };
        }
    }
}
