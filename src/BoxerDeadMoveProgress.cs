/*
 * Moves a boss along a straight line while active. StartDeadMove stores the start position and a
 * unit direction, using right for a zero vector. Each frame the boss is placed at start +
 * direction * _moveProgress * _movePerOneDistance, optionally clamped by WorldBound, and that
 * point becomes its move destination. Example: progress 0.5 with distance 5 moves it 2.5 units.
 * EndDeadMove stops the updates.
 */
using UnityEngine;

public class BoxerDeadMoveProgress : MonoBehaviour
{
    [SerializeField] private float _moveProgress = 0;
    [SerializeField] private float _movePerOneDistance = 5;
    [SerializeField] private bool _clampToWorldBound = true;

    private Vector3 _startPosition;
    private Vector3 _moveDirection;
    private bool _isDeadMoving = false;
    private BossBase _bossBase;

    public float MoveProgress => _moveProgress;

    private void Awake()
    {
        _bossBase = GetComponentInParent<BossBase>();
    }

    public void StartDeadMove(Vector3 direction)
    {
        _moveDirection = direction.normalized;
        if (_moveDirection == Vector3.zero)
        {
            _moveDirection = Vector3.right;
        }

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
        {
            return;
        }


        var position = _startPosition + _moveDirection * _moveProgress * _movePerOneDistance;

        if (_clampToWorldBound)
        {
            position = WorldBound.Clamp(position, 2f);
        }

        _bossBase.transform.position = position;

        _bossBase.BossMove.SetDestination(position);
    }
}
