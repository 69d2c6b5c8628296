/*
 * Wraps one UISelectable as an upgrade choice that shows a badge and, when submitted, emits its
 * index and itself through OnSubmitCommand. The show, hide and select animations all share one
 * cancellation source tied to the object's lifetime.
 */
using Cysharp.Threading.Tasks;
using R3;
using UnityEngine;

public class UpgradeElementUI : MonoBehaviour
{
    public ReactiveCommand<(int, UpgradeElementUI)> OnSubmitCommand { get; } = new();
    [SerializeField] public Scripts.UI.BadgeUI badgeUI;
    [SerializeField] private UISelectable selectable;
    private int _index;
    private CancellationSource _cancellationSource;

    private void Awake()
    {
        _cancellationSource = new CancellationSource(destroyCancellationToken);
    }

    public async UniTask ShowUIAsync(int index, Data.Badges.Badge badge)
    {
        _index = index;
        badgeUI.Badge = NetworkSingleton<BadgeHolder>.Instance.GetBadge(badge);
        // Clear removes every earlier OnSubmitEvent handler, so adding OnSubmit right after it
        // leaves exactly one subscription per show.
        selectable.Clear();
        selectable.OnSubmitEvent += OnSubmit;
        _cancellationSource?.Cancel();
        await selectable.ShowAnimation(_cancellationSource);
    }

    public async UniTask HideAsync()
    {
        _cancellationSource?.Cancel();
        await selectable.HideAnimation(_cancellationSource);
    }

    public async UniTask OnSelectedAsync()
    {
        _cancellationSource?.Cancel();
        await selectable.SelectAnimation(_cancellationSource);
    }

    private void OnSubmit()
    {
        OnSubmitCommand.Execute((_index, this));
    }

    public void SetInteractable(bool value)
    {
        if (selectable.IsInteractable() != value)
        {
            selectable.SetInteractable(value);
        }
    }

    /// <summary>
    /// Unity also calls a MonoBehaviour method named Reset in the editor when the component is
    /// added or reset.
    /// </summary>
    public void Reset()
    {
        selectable.Clear();
    }
}
