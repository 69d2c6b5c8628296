/*
 * Slides the parent boss in a straight line from its position at StartDeadMove toward
 * WorldBound.Center plus WorldOffset each frame, until EndDeadMove.
 */
using R3;
using UnityEngine;

public class FistCenterDeadMove : MonoBehaviour
{
    [SerializeField]
    private float _moveProgress;
    [SerializeField]
    public Vector2 WorldOffset;

    private Vector3 _startPosition;
    private bool _isDeadMoving;
    private BossBase _bossBase;

    public float MoveProgress => _moveProgress;

    private void Awake()
    {
        _bossBase = GetComponentInParent<BossBase>();
    }

    public void StartDeadMove()
    {
        // A fixed start keeps the path from shifting as the boss moves.
        _startPosition = _bossBase.transform.position;
        _moveProgress = 0;
        _isDeadMoving = true;
    }

    public void EndDeadMove()
    {
        _isDeadMoving = false;
    }

    private void Update()
    {
        if (!_isDeadMoving)
            return;

        var targetPosition = (Vector3)WorldBound.Center + (Vector3)WorldOffset;
        var startToTarget = targetPosition - _startPosition;
        var position = _startPosition + startToTarget * _moveProgress;
        _bossBase.transform.position = position;
        _bossBase.BossMove.SetDestination(position);
    }
}
