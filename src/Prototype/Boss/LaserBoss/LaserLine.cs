/*
 * Wraps a LineRenderer as a two-point laser segment. Awake fixes the point count at two,
 * SetPositions writes both ends, and SetWidth changes only the start width.
 */
using UnityEngine;

namespace Prototype.Boss.LaserBoss
{
    [RequireComponent(typeof(LineRenderer))]
    public class LaserLine : MonoBehaviour
    {
        [SerializeField] LineRenderer lineRenderer;

        void Awake()
        {
            lineRenderer = GetComponent<LineRenderer>();
            lineRenderer.positionCount = 2;
        }

        public void SetPositions(Vector3 start, Vector3 end)
        {
            lineRenderer.SetPosition(0, start);
            lineRenderer.SetPosition(1, end);
        }

        public void SetWidth(float width)
        {
            lineRenderer.startWidth = width;
        }
    }
}
