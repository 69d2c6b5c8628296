/*
 * Makes an NPC wander around the spot where it starts. OnStart records that position and launches
 * a loop. Each pass waits 5 to 6 seconds, picks a random nearby point, sets the animator's
 * IsMoving flag and sends RigidBodyMove there. It clears the flag once the NPC arrives. OnStop
 * cancels the loop through the shared CancellationTokenSource and clears the flag as well.
 */
using Cysharp.Threading.Tasks;
using UnityEngine;

public class MoveAround : NpcMovement
{
    private static readonly int IsMovingHash = Animator.StringToHash("IsMoving");
    
    [SerializeField]
    private float moveSpeed = 1f;

    [SerializeField]
    private Vector2 radius = new Vector2(3f, 5f);
    
    private Vector3 _startPosition;

    private CustomNetworkAnimator _networkAnimator;

    private System.Threading.CancellationTokenSource _moveAroundCancellationTokenSource;
    
    /// <summary>
    /// Looked up among the children on first use, then cached.
    /// </summary>
    private CustomNetworkAnimator NetworkAnimator =>
        _networkAnimator ??= GetComponentInChildren<CustomNetworkAnimator>();
    

    protected override void OnStart()
    {
        _startPosition = transform.position;
        MoveAroundAsync().Forget();
    }

    protected override void OnStop()
    {
        StopMoveAround();
    }

    protected override void OnUpdate()
    {
    }

    private async UniTask MoveAroundAsync()
    {
        // Cancels and disposes any earlier token source before replacing it, so a restart doesn't
        // leave two loops running.
        if (_moveAroundCancellationTokenSource is not null)
        {
            _moveAroundCancellationTokenSource.Cancel();
            _moveAroundCancellationTokenSource.Dispose();
        }
        _moveAroundCancellationTokenSource = new System.Threading.CancellationTokenSource();
        
        while (!_moveAroundCancellationTokenSource.IsCancellationRequested)
        {
            // The integer overload of Random.Range excludes its upper bound, so the wait is 5000
            // to 5999 ms.
            await UniTask.Delay(Random.Range(5000, 6000), cancellationToken: _moveAroundCancellationTokenSource.Token);
            NetworkAnimator.SetBool(IsMovingHash, true);
            // The x offset falls within ±radius.x and the y offset within ±radius.y, with z kept
            // at 0; the default (3, 5) gives a box 6 wide and 10 tall around the start.
            var targetPosition = _startPosition + new Vector3(
                Random.Range(-radius.x, radius.x),
                Random.Range(-radius.y, radius.y), 0);
            RigidBodyMove.SetDestination(targetPosition);
            // Arrival means a remaining distance below 0.1; cancellation also ends this wait.
            await UniTask.WaitUntil(() => RigidBodyMove.remainingDistance < 0.1f, cancellationToken: _moveAroundCancellationTokenSource.Token);
            NetworkAnimator.SetBool(IsMovingHash, false);
        }
    }
    

    private void StopMoveAround()
    {
        if (_moveAroundCancellationTokenSource is not null)
        {
            _moveAroundCancellationTokenSource.Cancel();
            _moveAroundCancellationTokenSource.Dispose();
            // Nulled so that a later MoveAroundAsync does not cancel or dispose it again.
            _moveAroundCancellationTokenSource = null;
        }
        // Resets the flag even if no loop was running.
        NetworkAnimator.SetBool(IsMovingHash, false);
    }
}
