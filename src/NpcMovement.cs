/*
 * Base for one of several mutually exclusive NPC movement behaviours on the same object,
 * coordinated through NpcMovementController. Setting IsMoving to true asks the controller to make
 * this behaviour the active one and then runs OnStart. Setting it to false reports the stop to the
 * Npc. While the behaviour is active, Update calls the subclass's OnUpdate every frame.
 */
#nullable enable
using UnityEngine;

[RequireComponent(typeof(Npc))]
[RequireComponent(typeof(NpcMovementController))]
[RequireComponent(typeof(RigidBodyMove))]
public abstract class NpcMovement : MonoBehaviour, IMovement
{
  private bool _isMoving;

  public bool IsMoving
  {
    get => _isMoving;
    set
    {
      // This check stops recursion: StartMove calls the controller, which sets IsMoving on this
      // component again, and that second call returns here.
      if (_isMoving == value)
        return;
      _isMoving = value;
      if (value)
      {
        StartMove();
        return;
      }

      _npc.onMovementStopped?.Invoke(GetType());
    }
  }

  private NpcMovementController? _npcMovementController;
  private NpcMovementController NpcMovementController => _npcMovementController ??= GetComponent<NpcMovementController>();

  private RigidBodyMove? _rigidBodyMove;
  protected RigidBodyMove RigidBodyMove => _rigidBodyMove!;
  private Npc? _npc;

  private void Awake()
  {
    _rigidBodyMove = GetComponent<RigidBodyMove>();
    _npc = GetComponent<Npc>();
  }

  public void StartMove()
  {
    NpcMovementController.StartMove(this);
    OnStart();
  }


  public void StopMove()
  {
    NpcMovementController.StopMove();
    _rigidBodyMove!.SetDestination(transform.position);
    OnStop();
  }

  public void OnSpawned()
  {
  }

  public void OnDespawned()
  {
    StopMove();
  }

  private void Update()
  {
    if (!IsMoving)
      return;
    OnUpdate();
  }

  protected virtual void OnStart()
  {
  }

  protected virtual void OnStop()
  {
  }

  protected abstract void OnUpdate();
}
