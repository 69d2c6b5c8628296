/// <summary>
/// Keeps the boss in place: after base setup the path mover is stopped, the IsStopped setter forces
/// true whatever is assigned, and StopMove and the start/stop hooks do nothing.
/// </summary>
public class BossNotMove : BossMove
{
    protected override void Awake()
    {
        base.Awake();
        RigidBodyMove.IsStopped = true;
    }

    public override bool IsStopped
    {
        get =>  RigidBodyMove.IsStopped;
        set => RigidBodyMove.IsStopped = true;
    }

    protected override float ChaseRange => BossBase.ChaseRange;

    protected override void OnStopMoving()
    {
    }

    protected override void OnStartMoving()
    {
    }

    public override void StopMove()
    {
    }
}
