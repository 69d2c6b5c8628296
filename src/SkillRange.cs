using UnityEngine;

/// <summary>
/// A pooled ring showing the reach of a skill around its user: Initalize sizes it to the range
/// (squashed by ExplosionManager.YRatio for the perspective) and sets whom it follows; it returns
/// to the pool after showTime.
/// </summary>
public class SkillRange : MonoBehaviour
{
    [SerializeField] private float showTime = 0.5f;

    private Transform _followTarget;
    private float _endTime;

    public void Initalize(float range, Transform followTarget)
    {
        _followTarget = followTarget;
        _endTime = Time.time + showTime;
        transform.localScale = new Vector3(2 * range, 2 * range * ExplosionManager.YRatio, 1);
    }

    private void LateUpdate()
    {
        if (_followTarget) transform.position = _followTarget.position;
        if (Time.time >= _endTime) PoolManager.Release(gameObject);
    }
}
