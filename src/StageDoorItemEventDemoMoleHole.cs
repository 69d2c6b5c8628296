/*
 * Mole-hole stage door that treats the floor as tilted, measuring distance in an ellipse around
 * _center whose vertical axis shrinks by the cosine of _floorAngle. On the server, every frame
 * checks whether the planted door's Daddy is free, alive and close enough, then calls OnGotCloser.
 * The mask shows on spawn and in the second production step and hides once going is allowed; the
 * first production step moves a player onto the center.
 */
using _02.Scripts.Entity.Item;
using DG.Tweening;
using Mirror;
using UnityEngine;

public class StageDoorItemEventDemoMoleHole : StageDoorItemEvent
{
    [SerializeField]
    private Transform _center;
    [SerializeField]
    private GameObject _maskGameObject;
    [SerializeField]
    private float _floorAngle = 45f;
    private const float JumpTime = 0.7f;
    [SerializeField]
    private float _closeEnoughDistance = 0.5f;

    private void OnDrawGizmos()
    {
        // Draws the close-enough area with the same YRatio that IsCloseEnough uses.
        GizmosExtensions.DrawWireArc2(_center.position, new Vector3(1f, 0f, 0f), 360f, _closeEnoughDistance, 20, YRatio);
    }

    public override void ProductionFunc(int index)
    {
        // Tweens the indexed player controller to the hole center over 0.7 seconds with an
        // ease-out.
        NetworkSingleton<MapProductionDirector>.Instance.GetPlayerControllers[index]
            .DOMove(_center.position, JumpTime).SetEase(Ease.OutSine);
    }

    public override void ProductionFunc2()
    {
        _maskGameObject.SetActive(true);
    }

    /// <summary>
    /// Example: 45 degrees gives about 0.707; Abs keeps the ratio positive for angles past 90.
    /// </summary>
    private float YRatio => Mathf.Abs(Mathf.Cos(_floorAngle * Mathf.Deg2Rad));
    protected override bool IsCloseEnough(Vector3 offset)
    {
        // Dividing y stretches vertical offsets back to floor distance: at 45 degrees an offset of
        // (0, 0.3) counts as about 0.42, inside the 0.5 default, while (0, 0.4) counts as about
        // 0.57 and isn't.
        offset.y /= YRatio;
        return offset.magnitude < _closeEnoughDistance;
    }

    public override void OnSpawned()
    {
        base.OnSpawned();

        _maskGameObject.SetActive(true);

        OnAniStart();
    }

    public override void CanGoNow()
    {
        base.CanGoNow();
        _maskGameObject.SetActive(false);
        
    }

    protected override void Update()
    {
        if (!IsPlanted) return;
        if (!NetworkServer.active) return;
        if (Daddy == null) return;
        if (Daddy.Item.IsHeld) return;
        if (!Daddy.State.CanDoorIn) return;

        // The offset is measured from Daddy's ScaleController transform, not from Daddy's root.
        var offset = _center.position - Daddy.ScaleController.transform.position;

        if (IsCloseEnough(offset) && !Daddy.IsDead)
        {
            OnGotCloser();
        }
    }
}
