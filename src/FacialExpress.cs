/*
 * Fires the Animator's "Express" trigger again and again after random pauses while the component
 * is enabled, through a UniTask loop whose token OnDisable or destruction cancels.
 */
using System.Threading;
using Cysharp.Threading.Tasks;
using UnityEngine;

public class FacialExpress : MonoBehaviour {
    [SerializeField]
    private Vector2 _minMaxTime = new Vector2(4, 6);

    private CancellationTokenSource _cts = new();
    private static readonly int Express = Animator.StringToHash("Express");
    private Animator _animator;

    private void Awake() {
        _animator = GetComponent<Animator>();
    }

    private void OnEnable() {
        _cts?.Cancel();
        // The linked source also ends the loop when the object is destroyed, and each enable
        // starts a fresh loop.
        _cts = CancellationTokenSource.CreateLinkedTokenSource(destroyCancellationToken);
        BlinkTask(_cts.Token).Forget();
    }

    private async UniTask BlinkTask(CancellationToken cancellationToken) {
        while (!cancellationToken.IsCancellationRequested) {
            // The cast truncates before scaling, so with 4–6 a roll of 5.7 waits 5000 ms; the
            // delay uses unscaled time, not timeScale.
            await UniTask.Delay((int)UnityEngine.Random.Range(_minMaxTime.x, _minMaxTime.y) * 1000, false, PlayerLoopTiming.Update, cancellationToken);
            
            _animator.SetTrigger(Express);
        }
    }

    private void OnDisable() {
        _cts?.Cancel();
    }
}
