/*
 * Keeps this object at a fixed offset from its parent Entity's CenterPos, capturing the offset
 * once on Awake or spawn and reapplying it every LateUpdate.
 */
using UnityEngine;

public class LockOffset : MonoBehaviour, IPoolable
{
    private Entity _entity;
    private bool _isInitilized;
    private Vector2 _offset;

    private void Awake()
    {
        if (!_isInitilized)
        {
            GetOffset();
        }
    }

    private void LateUpdate()
    {
        // Absolute x scale stretches the horizontal offset without mirroring it: offset (0.5, 1)
        // under lossyScale.x -2 becomes (1, 1).
        float xScale = Mathf.Abs(_entity.transform.lossyScale.x);
        transform.position = _entity.CenterPos + new Vector2(_offset.x * xScale, _offset.y);
    }

    public void OnDespawned()
    {
        
    }

    public void OnSpawned()
    {
        if (!_isInitilized)
        {
            GetOffset();
        }
    }

    private void GetOffset()
    {
        _entity = GetComponentInParent<Entity>();
        _offset = (Vector2)transform.position - _entity.CenterPos;
        _isInitilized = true;
    }
}
