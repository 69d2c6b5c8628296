/*
 * Drives the wizard boss's movement on the server. Each frame it chases the search target only
 * while the target is beyond ChaseRange and movement is allowed; otherwise it holds position. It
 * reports each start or stop through OnMoveStateChanged.
 */
using Mirror;
using UnityEngine;
namespace FenveRel.EagleShooter.Monster
{
  public class Wizard_Move : BossMove
  {
    private BossWatch _bossWatch;
   
    protected override void Awake()
    {
      base.Awake();
      _bossWatch = GetComponent<BossWatch>();
    }
    protected override void Update()
    {
      ChaseUpdate();
    }

    private bool _wasMoveing;

    protected virtual void ChaseUpdate()
    {
      if (isServer == false)
        return;

      Entity target = SearchTarget.TargetEntity;
      float distance = 0;

      if (target != null)
      {
        distance = Vector2.Distance(transform.position, target.transform.position);
      }

      bool isChasing = target != null
                       && distance > SearchTarget.ChaseRange
                       && CanMove;

      if (isChasing)
      {
        // Only the horizontal offset is passed, so the boss turns left or right toward the target.
        _bossWatch.SetWatchDir(new Vector2(target.transform.position.x - transform.position.x, 0), 0, DG.Tweening.Ease.Linear);
        RigidBodyMove.SetDestination(target.transform.position);
      }
      else
      {
        // Setting the destination to its own position keeps the boss standing still.
        RigidBodyMove.SetDestination(transform.position);
      }

      // The event fires only on a change, for example once with true when chasing starts, not
      // every frame.
      if (_wasMoveing != isChasing)
      {
        _wasMoveing = isChasing;
        OnMoveStateChanged?.Invoke(isChasing);
      }
    }

    public event System.Action<bool> OnMoveStateChanged;

  }
}
