/*
 * Finds entities of targetEntityType that are within viewDistance and within half of viewAngle on
 * either side of transform.right. The result is stored, so IsTargetInRange reports only what the
 * last Search found. In the editor, gizmos draw the view radius and the two edges of the cone,
 * rotated about z.
 */
using UnityEngine;

public class ViewTargetSearcher : TargetSearcher
{
    [SerializeField]
    private float viewDistance = 5.0f;

    [SerializeField]
    private float viewAngle = 90.0f;

    [SerializeField]
    private EntityType targetEntityType;

    private Entity[] _cachedEntities = System.Array.Empty<Entity>();

    private void OnDrawGizmosSelected()
    {
        Vector3 viewOrigin = transform.position;

        Gizmos.color = Color.red;
        Gizmos.DrawWireSphere(viewOrigin, viewDistance);

        Vector3 viewDir = transform.right;
        Vector3 viewDirL = Quaternion.AngleAxis(viewAngle * 0.5f, Vector3.forward) * viewDir;
        Vector3 viewDirR = Quaternion.AngleAxis(-viewAngle * 0.5f, Vector3.forward) * viewDir;

        Gizmos.color = Color.yellow;
        Gizmos.DrawLine(viewOrigin, viewOrigin + viewDirL * viewDistance);
        Gizmos.DrawLine(viewOrigin, viewOrigin + viewDirR * viewDistance);
    }

    public override Entity[] Search()
    {
        var entities = MonoSingleton<EntityManager>.Instance.GetEntitiesByType(targetEntityType);
        var viewOrigin = transform.position;
        var viewDir = transform.right;

        var visibleEntities = new System.Collections.Generic.List<Entity>();

        foreach (var entity in entities)
        {
            var toEntity = entity.transform.position - viewOrigin;

            // The distance is measured on the full 3D vector, so any z offset counts toward it.
            if (toEntity.magnitude > viewDistance)
                continue;

            // An angle in degrees from 0 to 180, measured from transform.right.
            var angleToEntity = Vector3.Angle(viewDir, toEntity);

            // With viewAngle 90, an entity up to 45° either side of transform.right is accepted,
            // and one at 46° is skipped.
            if (angleToEntity > viewAngle * 0.5f)
                continue;

            visibleEntities.Add(entity);
        }

        // A new array is stored on every call, and it is empty when nothing matches.
        _cachedEntities = visibleEntities.ToArray();
        return _cachedEntities;
    }

    public bool IsTargetInRange()
    {
        return _cachedEntities.Length > 0;
    }
}
