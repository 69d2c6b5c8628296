/*
 * Switches the NpcMovement components on this object, so that starting one turns every other one
 * off and stopping turns them all off.
 */
using UnityEngine;

public class NpcMovementController : MonoBehaviour
{
  private NpcMovement[]? _npcMovements;

  private void Awake()
  {
    _npcMovements = GetComponents<NpcMovement>();
  }


  public void StartMove(NpcMovement npcMovement)
  {
    foreach (var component in _npcMovements)
    {
      component.IsMoving = component == npcMovement;
    }
  }

  public void StopMove()
  {
    foreach (var component in _npcMovements)
    {
      component.IsMoving = false;
    }
  }
}
