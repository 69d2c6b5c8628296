/*
 * Server-side movement for a store merchant that walks to a start position after spawning and
 * leaves through the nearest world edge at night. OnSpawned creates a per-spawn cancellation
 * source, subscribes to day-cycle changes and starts the walk to StartDestinationPos. A Night
 * change, or a direct ReturnToForest call, sends the merchant outward past the edge and releases
 * it to the network pool once it comes within one unit of that point. Despawn and destroy
 * unsubscribe and cancel both token sources.
 */
using System;
using System.Threading;
using Cysharp.Threading.Tasks;
using CyvaVan.Util.Preset;
using Mirror;
using UnityEngine;

[RequireComponent(typeof(UnityEngine.AI.NavMeshAgent))]
public class StoreNPCMovement : Movement, IMovementAnimation
{
  private static readonly int MoveAni = Animator.StringToHash("IsMoving");
  private static readonly int DeathAni = Animator.StringToHash("IsDead");

  [HideInInspector]
  public Vector3 StartDestinationPos;

  /// <summary>
  /// Guards the current walk-to-start wait; it is linked to the destroy token in MoveToStartPos and
  /// cancelled when the return trip begins.
  /// </summary>
  private CancellationTokenSource _cancellationTokenSource;
  private CustomNetworkAnimator _customNetworkAnimator;
  /// <summary>
  /// Lives for one spawn; cancelling it ends the wait in AsyncReturnToForest.
  /// </summary>
  private CancellationTokenSource _onPooledCancellationTokenSource;
  /// <summary>
  /// Set once a return trip begins, so later Night changes or calls do not restart it; cleared on
  /// despawn.
  /// </summary>
  private bool _returnToForest;

  protected override void Awake()
  {
    base.Awake();
    _customNetworkAnimator = GetComponentInChildren<CustomNetworkAnimator>();
  }

  protected override void OnDestroy()
  {
    base.OnDestroy();
    if (NetworkSingleton<DayCycleManager>.IsExist)
      NetworkSingleton<DayCycleManager>.Instance.OnStatusChanging -= OnStatusChange;
    _cancellationTokenSource?.Cancel();
    _onPooledCancellationTokenSource?.Cancel();
  }


  public void OnHit()
  {
  }

  public void OnDead(AttackEvent attackEvent)
  {
    _customNetworkAnimator.SetBool(DeathAni, true);
  }

  public void Reset()
  {
  }

  public void OnMoveStateChanged(bool isMoving)
  {
    if (!isServer)
      return;
    _customNetworkAnimator.SetBool(MoveAni, isMoving);
  }

  public void OnIsAttackingChanged(bool isAttacking)
  {
  }

  public void SetMoveSpeed(float moveSpeed)
  {
  }

  public event Action OnStartReturnToForest;

  public override void OnSpawned()
  {
    if (!NetworkServer.active)
      return;
    _onPooledCancellationTokenSource = new CancellationTokenSource();
    _customNetworkAnimator.Rebind();
    base.OnSpawned();
    NetworkSingleton<DayCycleManager>.Instance.OnStatusChanging += OnStatusChange;
    MoveToStartPos().Forget();
  }

  private void OnStatusChange(DayCycleType dayCycleType)
  {
    if (CurrentEntity.IsDead)
      return;
    if (_returnToForest)
      return;
    if (dayCycleType == DayCycleType.Night)
    {
      NetworkSingleton<NPCTextManager>.Instance.CreateNPCText(transform.position, new LanguageNetworkString("NPC_MerchantItsTimeToGo"), 1f, NPCTextType.Shout);
      ReturnToForest();
    }
  }

  public override void OnDespawned()
  {
    _returnToForest = false;
    base.OnDespawned();
    if (NetworkSingleton<DayCycleManager>.IsExist)
      NetworkSingleton<DayCycleManager>.Instance.OnStatusChanging -= OnStatusChange;
    _cancellationTokenSource?.Cancel();
    _onPooledCancellationTokenSource?.Cancel();
  }

  protected override void OnUpdate()
  {
    base.OnUpdate();
    MoveUpdate();
  }

  private void MoveUpdate()
  {
    // Within 0.4 units the NPC counts as arrived, and its destination is pinned to its own
    // position.
    var isMoving = CanMove && RigidBodyMove.remainingDistance > 0.4f;
    OnMoveStateChanged(isMoving);
    if (!isMoving)
      RigidBodyMove.SetDestination(transform.position);
  }

  [Server]
  private async UniTask MoveToStartPos()
  {
    if (!NetworkServer.active)
    {
      Debug.LogWarning("[Server] function 'Cysharp.Threading.Tasks.UniTask StoreNPCMovement::MoveToStartPos()' called when server was not active");
      return;
    }
    await UniTask.WaitUntil(() => gameObject.activeSelf);
    _cancellationTokenSource = CancellationTokenSource.CreateLinkedTokenSource(destroyCancellationToken);
    RigidBodyMove.SetDestination(StartDestinationPos);
    await UniTask.WaitUntil(() => RigidBodyMove.remainingDistance <= 0.4f,
                            cancellationToken: _cancellationTokenSource.Token);
  }

  [ClientRpc]
  public void RpcHidePing()
  {
  }

  public void ReturnToForest()
  {
    if (CurrentEntity.IsDead)
      return;
    if (_returnToForest)
      return;
    _returnToForest = true;
    // Example: at (9,0) with the nearest edge point at (10,0), the outward direction is (1,0) and
    // the destination becomes (11,0), one unit past the edge.
    var minDestination = WorldBound.FindClosestEdgePoint(transform.position, 0f);
    var outwardDirection = (minDestination - (Vector2)transform.position).normalized;
    minDestination += outwardDirection;
    RigidBodyMove.SetDestination(minDestination);
    AsyncReturnToForest().Forget();
  }


  private async UniTask AsyncReturnToForest()
  {
    OnStartReturnToForest?.Invoke();
    // Ends any walk-to-start wait that is still pending.
    _cancellationTokenSource?.Cancel();
    // The target lies one unit beyond the edge, so the release happens at about the edge itself;
    // if the per-spawn token is cancelled first, the wait throws and the release is skipped.
    await UniTask.WaitWhile(() => RigidBodyMove.remainingDistance > 1f,
                            cancellationToken: _onPooledCancellationTokenSource!.Token);

    _cancellationTokenSource?.Cancel();
    _onPooledCancellationTokenSource?.Cancel();
    NetworkPoolManager.Release(gameObject);
  }
}
