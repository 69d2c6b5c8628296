/*
 * Wanders randomly on a loop that runs until its token is cancelled. Each pass waits _idleTime,
 * sends RigidBodyMove to a random point within _patrolRange of the current position, then waits
 * until within 0.1 of it. OnDestroy cancels _cancellationTokenSource if one exists.
 */
using Cysharp.Threading.Tasks;
using Cysharp.Threading.Tasks.Linq;
using System.Threading;
using UnityEngine;

namespace Movements {
public class Patrol : Movement
{
    private CancellationTokenSource _cancellationTokenSource;

    private float _idleTime;
    private float _patrolRange;

    protected override void OnDestroy() {
        base.OnDestroy();
        
        _cancellationTokenSource?.Cancel();
    }

    private async UniTask PatrolAsync(CancellationToken cancellationToken) {
        await UniTaskAsyncEnumerable.EveryUpdate().ForEachAwaitAsync(async _ => {
            await UniTask.WaitForSeconds(_idleTime, cancellationToken: cancellationToken);

            var randomCircle =  Random.insideUnitCircle * _patrolRange;
            var destination = transform.position + new Vector3(randomCircle.x, randomCircle.y, 0);
            RigidBodyMove.SetDestination(destination);
            await UniTask.WaitUntil(() => RigidBodyMove.remainingDistance <= 0.1f, cancellationToken: cancellationToken);
        }, cancellationToken);
    }
}
}
