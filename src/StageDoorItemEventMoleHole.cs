/*
 * Mole-hole stage door on a floor tilted by _floorAngle: each frame the server checks whether
 * Daddy stands inside an ellipse around the center, a player is tweened into the center, and a
 * mask is shown on spawn and in the second production step, then hidden when passage opens.
 */
using _02.Scripts.Entity.Item;
using DG.Tweening;
using Mirror;
using UnityEngine;
using UnityEngine.Serialization;

public class StageDoorItemEventMoleHole : StageDoorItemEvent
{
    private const float JumpTime = 0.7f;

    [SerializeField]
    private Transform _center;
    [SerializeField] 
    private GameObject _maskGameObject;
    [SerializeField] 
    private float _floorAngle = 45f;
    [SerializeField] 
    private float _closeEnoughDistance = 0.5f;

    private void OnDrawGizmos()
    {
        GizmosExtensions.DrawWireArc2(_center.position, new Vector3(1f, 0f, 0f), 360f, _closeEnoughDistance, 20f, YRatio);
    }

    public override void ProductionFunc(int index)
    {
        MapProductionDirector.Instance.GetPlayerControllers[index]
            .DOMove(_center.position, JumpTime).SetEase(Ease.OutQuad);
    }

    public override void ProductionFunc2()
    {
        _maskGameObject.SetActive(true);
    }

    private float YRatio => Mathf.Abs(Mathf.Cos(_floorAngle * Mathf.Deg2Rad));

    /// <summary>
    /// Dividing y by YRatio stretches vertical offsets, so the trigger zone is an ellipse. At 45°,
    /// YRatio ≈ 0.707: offset (0, 0.3) becomes 0.42, inside the default 0.5; (0, 0.4) becomes 0.57,
    /// outside.
    /// </summary>
    protected override bool IsCloseEnough(Vector3 offset)
    {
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
        
        var offset = _center.position - Daddy.ScaleController.transform.position;
        if (IsCloseEnough(offset) && Daddy.IsDead == false)
        {
            OnGotCloser();
        }
    }
}
