/*
 * Makes a tail follow a target body on a leash: each frame the tail's 2D position and a virtual
 * height kept in _currentPosition.z are pulled toward the target's root and height, limited to a
 * maximum distance. Awake records the starting offsets and the leash length from the initial
 * layout, and Update writes the height as a local offset on a child transform.
 */
using UnityEngine;

public class EaterTailController : MonoBehaviour
{
    [SerializeField] private Transform _targetRootCenter;
    [SerializeField] private Transform _targetHeightTransform;
    [SerializeField] private Transform _targetScaleTransform;
    [SerializeField] private Transform _myHeightTransform;

    private float _maxTailDistance = 0.5f;  // 이터 스프라이트 기준으로 목표 (최대 이동 거리)

    private float _myHeightOffset;
    private float _heightOffset;
    private float _targetOriginScale;

    private Vector3 _currentPosition;

    private float _targetVirtualHeight;
    private float _currentVirtualHeight;

    void Awake()
    {
        _heightOffset       = _targetHeightTransform.position.y - _targetRootCenter.position.y;
        _myHeightOffset     = _myHeightTransform.position.y - transform.position.y;
        // The leash length is the starting distance to the root, replacing the 0.5 initializer.
        _maxTailDistance    = Vector2.Distance(transform.position, _targetRootCenter.position);
        _currentPosition    = transform.position;
        _currentPosition.z  = _myHeightTransform.position.y - transform.position.y - _myHeightOffset;

        _targetOriginScale  = _targetScaleTransform.localScale.x;
    }

    private void Update()
    {
        Vector2 targetRootPosition = new Vector2(_targetRootCenter.position.x, _targetRootCenter.position.y);
        // Target height above its root, minus the resting offset scaled by the target's y scale.
        _targetVirtualHeight = _targetHeightTransform.position.y - _targetRootCenter.position.y - _heightOffset * _targetScaleTransform.localScale.y;

        Vector2 currentPosition2D = new Vector2(_currentPosition.x, _currentPosition.y);
        Vector2 direction2D       = (targetRootPosition - currentPosition2D);
        _currentVirtualHeight     = _currentPosition.z;
        float heightDistance      = _targetVirtualHeight - _currentVirtualHeight;
        Vector3 direction         = new Vector3(direction2D.x, direction2D.y, heightDistance);
        // The leash grows with the target's x scale relative to its start: double the scale allows
        // double the distance.
        direction = Vector3.ClampMagnitude(direction, _maxTailDistance * (_targetScaleTransform.localScale.x / _targetOriginScale));

        _currentPosition = new Vector3(
            _targetRootCenter.position.x - direction.x,
            _targetRootCenter.position.y - direction.y,
            _targetVirtualHeight         - direction.z
        );

        // When the target is nearly grounded the tail sinks by 2 units per second, never below 0.
        if (_targetVirtualHeight <= 0.05f)
        {
            _currentPosition.z -= Time.deltaTime * 2;
        }

        if (_currentPosition.z < 0f)
        {
            _currentPosition.z = 0f;
        }

        transform.position           = new Vector3(_currentPosition.x, _currentPosition.y, 0f);
        _myHeightTransform.localPosition = new Vector3(0, _currentPosition.z + _myHeightOffset, 0f);
    }
}
