/*
 * Keeps a crane's physics body pinned to a target transform and mirrors the target's active state
 * onto every child sprite renderer. Awake detaches this object from its parent, records each child
 * rigidbody's offset from the crane body and registers the object with Underworld. When the crane
 * body ends up more than 20 units from the target, Update teleports every recorded body to the
 * target minus its offset, so the whole chain jumps together instead of stretching.
 */
using System;
using System.Collections.Generic;
using Floor;
using UnityEngine;

public class CraneVisual : MonoBehaviour
{
    [SerializeField]
    private Transform _targetTransform;
    
    [SerializeField]
    private Rigidbody2D _craneRigidbody;
    
    private List<SpriteRenderer> _spriteRenderers = new List<SpriteRenderer>();

    private bool _prevSpriteRendererEnabled;
    
    [Serializable]
    private struct RigidbodyPositionInfo
    {
        public Rigidbody2D Rigidbody;
        /// <summary>
        /// The crane body's position minus this body's position at Awake; Update restores the body
        /// to the target position minus this value.
        /// </summary>
        public Vector3 Diff;
    }
    
    [SerializeField]
    private List<RigidbodyPositionInfo> _rigidbodyPositionInfos = new List<RigidbodyPositionInfo>();

    private void Awake()
    {
        _spriteRenderers.AddRange(GetComponentsInChildren<SpriteRenderer>());

        // Renderers start matching the target's activeSelf so the first Update has no change to
        // apply.
        _prevSpriteRendererEnabled = _targetTransform.gameObject.activeSelf;
        _spriteRenderers.ForEach(sr => sr.enabled = _prevSpriteRendererEnabled);

        transform.SetParent(null);
        foreach (var rb in GetComponentsInChildren<Rigidbody2D>())
        {
            _rigidbodyPositionInfos.Add(new RigidbodyPositionInfo
            {
                Rigidbody = rb,
                Diff = _craneRigidbody.transform.position - rb.transform.position
            });
        }
        NetworkSingleton<Underworld>.Instance.RegisterObject(gameObject);
    }

    private void Update()
    {
        // Renderers are toggled only when the target's activeSelf changes, not every frame.
        if (_targetTransform.gameObject.activeSelf != _prevSpriteRendererEnabled)
        {
            _prevSpriteRendererEnabled = _targetTransform.gameObject.activeSelf;
            _spriteRenderers.ForEach(sr => sr.enabled = _prevSpriteRendererEnabled);
        }
        
        // Below 20 units only the crane body follows the target; the snap applies to the whole
        // chain.
        if (Vector2.Distance(_craneRigidbody.transform.position, _targetTransform.position) > 20f)
        {
            foreach (var info in _rigidbodyPositionInfos)
            {
                info.Rigidbody.transform.position = _targetTransform.position - info.Diff;
                // Only the bodies other than the crane body have their linear and angular velocity
                // zeroed.
                if (_craneRigidbody.transform != info.Rigidbody.transform)
                {
                    info.Rigidbody.linearVelocity = Vector2.zero;
                    info.Rigidbody.angularVelocity = 0f;
                }
            }
        }
        // Runs every frame, after any snap, so the crane body always ends at the target position.
        _craneRigidbody.transform.position = _targetTransform.position;
    }
}
