/*
 * Sets the sibling Item's IgnoreKick flag for 0.8 seconds each time OnSpawned runs, cancelling any
 * earlier timer first, and Awake must have cached the Item before that. OnDespawned cancels the
 * timer, and a cancelled delay skips the line that clears the flag.
 */
using System.Threading;
using Cysharp.Threading.Tasks;
using UnityEngine;

public class IgnoreDirectKick : MonoBehaviour
{
    private Item _item;
    private CancellationTokenSource _cancellationTokenSource;

    public void OnDespawned()
    {
        _cancellationTokenSource?.Cancel();
    }

    public void OnSpawned()
    {
        _cancellationTokenSource?.Cancel();
        _cancellationTokenSource = CancellationTokenSource.CreateLinkedTokenSource(destroyCancellationToken);
        InvincibleTime(0.8f, _cancellationTokenSource).Forget();
    }

    private async UniTask InvincibleTime(float time, CancellationTokenSource cancellationTokenSource)
    {
        _item.IgnoreKick = true;
        await UniTask.Delay(System.TimeSpan.FromSeconds(time), cancellationToken: cancellationTokenSource.Token);
        _item.IgnoreKick = false;
    }

    private void Awake()
    {
        _item = GetComponent<Item>();
    }
}
