/*
 * Pooled visual that starts at one player's position and flies toward another, dissolving as it
 * closes in. StartMove sets the start point, the target and the callback. Update moves the object
 * at Speed, flips it to face the target, and inside DissolveDistance queues direction vectors and
 * drives the shader's dissolve value. Inside ReleaseDistance it passes the normalized average of
 * those directions to the callback and returns itself to the pool. Awake gives each child sprite
 * its own material copy, and OnDestroy destroys those copies.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

public class DevilOutEffect : MonoBehaviour, IPoolable
{
    [SerializeField] private GameObject _spriteRenderer;
    private SpriteRenderer[] _spriteRenderers;
    private Player _player;
    private static readonly int DissolveFactor = Shader.PropertyToID("_DissolveFactor");
    private bool _isDissolving;
    private const float ReleaseDistance = 0.4f;
    private const float DissolveDistance = 2f;
    private const float Speed = 6f;
    private Action<Vector2> _onComplete;
    private readonly List<Material> _instancedMaterials = new List<Material>();

    void Awake()
    {
        _spriteRenderers = GetComponentsInChildren<SpriteRenderer>(true);
        foreach (var sr in _spriteRenderers)
        {
            var mat = new Material(sr.material);
            sr.material = mat;             // sr.material은 instance를 만들어 돌려줌(그 전에 누수 주의)
            _instancedMaterials.Add(mat);
        }
    }

    /// <summary>
    /// Holds one direction per frame spent inside DissolveDistance; it is cleared on release.
    /// </summary>
    private Queue<Vector2> _directionQueue = new();
    
    private void SetSpriteRenderers(float dissolveValue)
    {
        foreach (var spriteRenderer in _spriteRenderers)
        {
            spriteRenderer.material.SetFloat(DissolveFactor, dissolveValue);
        }
    }

    public void StartMove(Player beforePlayer, Player player, Action<Vector2> onComplete)
    {
        transform.position = beforePlayer.transform.position;
        _player = player;
        _onComplete = onComplete;
    }

    public void OnSpawned()
    {
        SetSpriteRenderers(1);
        _isDissolving = false;
    }
    
    private void Update()
    {
        // Idle until StartMove assigns a target, and idle again after OnDespawned clears it.
        if(_player == null)
            return;
        
        transform.position = Vector3.MoveTowards(transform.position, _player.transform.position, Time.deltaTime * Speed);

        var direction = (Vector2)(_player.transform.position - transform.position);
        if (direction.x < 0)
        {
            transform.localScale = new Vector3(-1, 1, 1);
        }
        else
        {
            transform.localScale = new Vector3(1, 1, 1);
        }

        var distance = Vector3.Distance(_player.transform.position, transform.position);
        if (distance <= ReleaseDistance)
        {
            var averageDirection = Vector2.zero;
            foreach (var dir in _directionQueue)
            {
                averageDirection += dir;
            }

            // With an empty queue, for example when the object is released on its first frame in
            // range, the sum stays zero and so does the result.
            averageDirection.Normalize();
            
            _directionQueue.Clear();
            
            _onComplete?.Invoke(averageDirection);
            // Cleared so the callback fires once per flight.
            _onComplete = null;
            PoolManager.Release(gameObject);   
        }
        else if (distance <= DissolveDistance)
        {
            _directionQueue.Enqueue(direction);
            
            if (!_isDissolving)
            {
                _isDissolving = true;
            }
            
            if (_isDissolving)
            {
                // Maps distance 2 to 1.0 and falls as the object closes: distance 1 gives 0.837,
                // and distance 0.4 gives about 0.739.
                var dissolveValue = (distance / DissolveDistance) * 0.326f;
                SetSpriteRenderers(dissolveValue + 0.674f);
            }
        }
    }

    public void OnDespawned()
    {
        _player = null;
        _isDissolving = false;
    }

    void OnDestroy()
    {
        foreach (var mat in _instancedMaterials)
        {
            if (mat) Destroy(mat);
        }
        _instancedMaterials.Clear();
    }
}
