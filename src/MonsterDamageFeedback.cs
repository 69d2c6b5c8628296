using DG.Tweening;
using UnityEngine;

/// <summary>
/// Makes the monster's sprite jolt when it is hit, on every client: a short punch of its scale,
/// started again from rest on each hit.
/// </summary>
[RequireComponent(typeof(LivingEntity))]
public class MonsterDamageFeedback : MonoBehaviour
{
    [SerializeField] private Transform _spriteTransform;
    [SerializeField] private float _punch = 0.2f;
    [SerializeField] private float _duration = 0.2f;
    private LivingEntity _monster;
    private Vector3 _restScale = Vector3.one;

    private void Awake()
    {
        _monster = GetComponent<LivingEntity>();
        if (_spriteTransform == null) _spriteTransform = transform;
        _restScale = _spriteTransform.localScale;
    }

    private void OnEnable()
    {
        _monster.OnClientDamageTaken += OnClientDamageTaken;
    }

    private void OnDisable()
    {
        _monster.OnClientDamageTaken -= OnClientDamageTaken;
        _spriteTransform.DOKill();
        _spriteTransform.localScale = _restScale;
    }

    private void OnClientDamageTaken(AttackEvent attackEvent)
    {
        _spriteTransform.DOKill();
        _spriteTransform.localScale = _restScale;
        _spriteTransform.DOPunchScale(_restScale * _punch, _duration);
    }
}
