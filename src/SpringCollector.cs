using UnityEngine;

/// <summary>
/// Holds the body springs under a boss. A hit pushes every spring, the nearer ones to the hit point
/// harder: full force at the point, nothing from _forceRadius out.
/// </summary>
public class SpringCollector : MonoBehaviour
{
    [SerializeField] private float _forceRadius = 3f;
    private EaterBodySpring[] _springs;

    private EaterBodySpring[] Springs => _springs ??= GetComponentsInChildren<EaterBodySpring>(true);

    public void AddForceAll(Vector3 force, Vector3 position)
    {
        foreach (var spring in Springs)
        {
            if (spring == null) continue;
            float distance = Vector2.Distance(spring.transform.position, position);
            float falloff = _forceRadius > 0f ? Mathf.Clamp01(1f - distance / _forceRadius) : 1f;
            if (falloff > 0f)
            {
                spring.AddForce(force * falloff);
            }
        }
    }

    public void ResetAll()
    {
        foreach (var spring in Springs)
        {
            if (spring != null)
            {
                spring.ResetToTarget();
            }
        }
    }
}
