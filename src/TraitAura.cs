/*
 * Pooled particle aura that follows its player. Each LateUpdate it turns toward the player given
 * by SetPlayer and moves its optional _auraTransform along that direction, while SetColor tints
 * the particles and plays them.
 */
using UnityEngine;

public class TraitAura : MonoBehaviour, IPoolable, IPoolSpawn, IPoolDespawn
{
    [SerializeField] private Transform _auraTransform;
    
    private Transform _playerTransform;
    private ParticleSystem _particleSystem;
    private ParticleSystem.MinMaxGradient _originColor;

    private void Awake()
    {
        _particleSystem = GetComponent<ParticleSystem>();
        
        var mainModule = _particleSystem.main;
        _originColor = mainModule.startColor;
    }
    
    private void SetDirection(Vector3 direction)
    {
        if (_auraTransform != null)
        {
            // With _auraTransform set, it sits at most 3 units from this object, toward the
            // player.
            _auraTransform.position = transform.position + direction;
        }

        transform.rotation = Quaternion.LookRotation(Vector3.forward, direction);
    }

    public void SetPlayer(Transform player)
    {
        _playerTransform = player;
    }
    
    public void SetColor(Color color)
    {
        var mainModule = _particleSystem.main;
        mainModule.startColor = color;

        _particleSystem.Play();
    }
    
    private void LateUpdate()
    {
        if (_playerTransform == null)
        {
            return;
        }

        // The offset is flattened to 2D and capped at length 3: a player 5 units to the right
        // gives (3, 0), while one 2 units away keeps the offset unchanged.
        var weaponDirection = Vector2.ClampMagnitude(_playerTransform.position - transform.position, 3);
        SetDirection(weaponDirection);
    }

    public void OnSpawned()
    {
        Awake();
        
        var mainModule = _particleSystem.main;
        mainModule.startColor = _originColor;
    }

    public void OnDespawned()
    {
        
    }
}
