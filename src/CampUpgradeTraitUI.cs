/*
 * Drives the animations of one selectable trait entry on the camp screen. Each animation call
 * first cancels the shared cancellation source, so a new show, select or hide cuts short the one
 * still running. The source is linked to this object's destruction.
 */
using Cysharp.Threading.Tasks;
using UnityEngine;

public class CampUpgradeTraitUI : MonoBehaviour
{
    [SerializeField] public UISelectable uiSelectable;
    [SerializeField] public TraitUI traitUI;

    private CancellationSource _cancellationSource;

    private void Awake()
    {
        _cancellationSource = new CancellationSource(destroyCancellationToken);
    }

    public async UniTask OnShowAsync()
    {
        _cancellationSource?.Cancel();
        await uiSelectable.ShowAnimation(_cancellationSource);
    }

    public async UniTask OnSelectedAsync()
    {
        _cancellationSource?.Cancel();
        await uiSelectable.SelectAnimation(_cancellationSource);
    }

    public async UniTask HideAsync()
    {
        _cancellationSource?.Cancel();
        await uiSelectable.HideAnimation(_cancellationSource);
    }
}
