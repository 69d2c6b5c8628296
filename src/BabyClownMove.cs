/*
 * Moves the boss at random, and only on the server. Each frame in which no movement is running, it
 * picks a random point from WorldBound and then either idles for a random time or tweens toward
 * that point with DOTween. IsMoving gates Update: it is set before either branch starts, and it is
 * cleared when the idle wait ends or the move tween completes. The idle wait, the delayed facing
 * flip and the tween all share one cancellation source, which OnDestroy cancels and disposes.
 */
using System.Threading;
using Cysharp.Threading.Tasks;
using DG.Tweening;
using Mirror;
using UnityEngine;

/// <summary>
/// 아기 피에로 보스의 자유 이동을 담당하는 클래스
/// BabyClown에 부착되어 이동 패턴 실행
/// </summary>
public class BabyClownMove : MonoBehaviour
{
    /// <summary>
    /// Hashed once so each SetBool call uses the int id instead of the string.
    /// </summary>
    private static readonly int MoveHash = Animator.StringToHash("IsMove");
    
    /// <summary>
    /// Created once and never replaced, so cancelling it in OnDestroy stops every pending wait,
    /// flip and tween bound to it.
    /// </summary>
    private CancellationTokenSource MoveCancellationTokenSource = new CancellationTokenSource();
    
    [SerializeField]
    private float _moveSpeed = 3f;

    [Header("Idle Pattern")]
    [SerializeField, Range(0f, 1f)] private float idleChance = 0.2f; //!< 이동 대신 대기할 확률
    /// <summary>
    /// x is the minimum and y the maximum. Update clamps the minimum to 0 and raises the maximum to
    /// the minimum, so (1.5, 0.5) becomes a fixed 1.5 s wait.
    /// </summary>
    [SerializeField] private Vector2 idleDurationRange = new Vector2(0.5f, 1.5f); //!< 대기 시간 범위(초)
    
    [SerializeField] private Transform scaleTransform;
    [SerializeField] private Animator animator;
    
    private bool IsMoving = false;

    private void OnDestroy()
    {
        MoveCancellationTokenSource.Cancel();
        MoveCancellationTokenSource.Dispose();
    }

    private async UniTaskVoid IdleAsync(float seconds)
    {
        try
        {
            await UniTask.WaitForSeconds(seconds, cancellationToken: MoveCancellationTokenSource.Token);
        }
        catch (System.OperationCanceledException)
        {
            /* 조용히 종료 */
        }
        finally
        {
            // In finally so the flag also clears on cancellation, letting Update choose a new
            // target next frame.
            IsMoving = false;
        }
    }

    private async UniTaskVoid LookDirectionAsync(Vector2 direction, float seconds)
    {
        try
        {
            await UniTask.WaitForSeconds(seconds, cancellationToken: MoveCancellationTokenSource.Token);
            // Runs after the delay. Moving right (x > 0) mirrors the sprite with x scale -1, while
            // any other direction, including straight up or down, uses 1.
            scaleTransform.localScale = new Vector3(direction.x > 0 ? -1 : 1, 1, 1);
        }
        catch (System.OperationCanceledException)
        {
            /* 조용히 종료 */
        }
    }

    private void Update()
    {
        if (!NetworkServer.active)
            return;
        if (IsMoving)
            return;

        Vector2 targetPosition = WorldBound.GetRandomPosition(3f);
        
        // Distance over speed keeps the average speed fixed, e.g. 6 units at speed 3 takes 2 s;
        // InOutQuad easing still varies the speed within the move.
        float duration = Vector3.Distance(transform.position, targetPosition) / _moveSpeed;

        Vector2 direction = (targetPosition - (Vector2)transform.position).normalized;
        
        // Set before branching so later frames return early until IdleAsync or the tween's
        // OnComplete clears it.
        IsMoving = true;

        if (idleChance > 0f && Random.value < idleChance)
        {
            animator.SetBool(MoveHash, false);

            float min = Mathf.Max(0f, idleDurationRange.x);
            float max = Mathf.Max(min, idleDurationRange.y);
            float wait = Random.Range(min, max);

            IdleAsync(wait).Forget();
            return; /* Move 대신 Idle */
        }

        // The facing flip lags the start of the move by 0.2 s.
        LookDirectionAsync(direction, 0.2f).Forget();
        animator.SetBool(MoveHash, true);
        transform.DOMove(targetPosition, duration)
                 .SetEase(Ease.InOutQuad)
                 .OnComplete(() => IsMoving = false)
                 .WithCancellation(MoveCancellationTokenSource.Token);
    }
}
