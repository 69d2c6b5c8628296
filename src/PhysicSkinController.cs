/*
 * Keeps a detached 2D physics rig attached to a follow target. At Awake the rig object is moved to
 * the scene root and each child Rigidbody2D's offset from the anchor body is recorded. Each
 * FixedUpdate while spawned mirrors the follow object's active state onto the SpriteRenderers,
 * teleports the whole rig back around the target with non-anchor velocities cleared when the
 * anchor is more than 20 units away, and then snaps the anchor onto the target. Pool spawn
 * detaches the rig and starts following; despawn reparents and hides it.
 */
using UnityEngine;

public class PhysicSkinController : MonoBehaviour, IPoolable, IPoolSpawn, IPoolDespawn
{
    [SerializeField] private Transform _FollowTransform;
    [SerializeField] private Rigidbody2D _AnchorRigidbody;
    [SerializeField] private GameObject _simulateObject;
    private struct RigidbodyPositionInfo
    {
        public Rigidbody2D Rigidbody;
        /// <summary>
        /// Anchor position minus body position at Awake; placing a body at target minus this offset
        /// restores the initial layout around the target.
        /// </summary>
        public Vector3 Diff;
    }
    private bool _prevSpriteRendererEnabled;
    private bool _isSimulating;

    [SerializeField] private System.Collections.Generic.List<RigidbodyPositionInfo> _rigidbodyPositionInfos = new System.Collections.Generic.List<RigidbodyPositionInfo>();
    private System.Collections.Generic.List<SpriteRenderer> _spriteRenderers = new System.Collections.Generic.List<SpriteRenderer>();
    private void Awake()
    {
        _spriteRenderers.AddRange(GetComponentsInChildren<SpriteRenderer>());
        // Renderer state follows the target's activeSelf and is updated only when that value
        // changes.
        _prevSpriteRendererEnabled = _FollowTransform.gameObject.activeSelf;
        _spriteRenderers.ForEach(sr => sr.enabled = _prevSpriteRendererEnabled);

        _simulateObject.transform.SetParent(null, true);
        foreach (Rigidbody2D rb in _simulateObject.GetComponentsInChildren<Rigidbody2D>())
        {
            _rigidbodyPositionInfos.Add(new RigidbodyPositionInfo
            {
                Rigidbody = rb,
                Diff = _AnchorRigidbody.transform.position - rb.transform.position
            });
        }
    }

    private void FixedUpdate()
    {
        if (!_isSimulating)
            return;

        if (_FollowTransform.gameObject.activeSelf != _prevSpriteRendererEnabled)
        {
            _prevSpriteRendererEnabled = _FollowTransform.gameObject.activeSelf;
            _spriteRenderers.ForEach(sr => sr.enabled = _prevSpriteRendererEnabled);
        }

        // anchor가 follow 위치에서 일정 거리 이상 멀어지면 모든 rb를 _FollowTransform 기준 위치로 이동시킵니다.
        if (Vector2.Distance(_AnchorRigidbody.transform.position, _FollowTransform.position) > 20f)
        {
            foreach (RigidbodyPositionInfo info in _rigidbodyPositionInfos)
            {
                info.Rigidbody.transform.position = _FollowTransform.position - info.Diff;

                // anchor가 아닌 rb는 velocity가 0이 되도록 합니다.
                if (_AnchorRigidbody.transform != info.Rigidbody.transform)
                {
                    info.Rigidbody.linearVelocity = Vector2.zero;
                    info.Rigidbody.angularVelocity = 0;
                }
            }
        }
        // The anchor is snapped onto the target every step, after any teleport.
        _AnchorRigidbody.transform.position = _FollowTransform.position;
    }
    public void OnSpawned()
    {
        _isSimulating = true;
        _simulateObject.SetActive(true);
        _simulateObject.transform.SetParent(null, true);
    }

    public void OnDespawned()
    {
        _isSimulating = false;
        // Reparenting before deactivating keeps the rig with the pooled object while it is
        // inactive.
        _simulateObject.transform.SetParent(transform, true);
        _simulateObject.SetActive(false);
    }
}
