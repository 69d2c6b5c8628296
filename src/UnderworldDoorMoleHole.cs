/*
 * A mole-hole door variant. It returns to its real position as soon as it is spawned, and once
 * planted its Update only enters on contact, measured from Center. Its Update never opens or
 * closes the door by distance.
 */
using Mirror;

public class UnderworldDoorMoleHole : UnderworldDoor
{
    public override void OnSpawned()
    {
        base.OnSpawned();
        OnAniStart();
    }

    public override void CanGoNow()
    {
        base.CanGoNow();
    }

    protected override void Update()
    {
        if (!IsPlanted)
            return;
        if (!NetworkServer.active)
            return;
        if (Daddy == null)
            return;
        if (Daddy.Item.IsHeld)
            return;
        if (!Daddy.State.CanDoorIn)
            return;
        var offset = Center.position - Daddy.ScaleController.transform.position;
        var isCloseEnough = IsCloseEnough(offset);
        if (isCloseEnough)
        {
            if (!Daddy.IsDead)
                OnGotCloser();
        }
    }
}
