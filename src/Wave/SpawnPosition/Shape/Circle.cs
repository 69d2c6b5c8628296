using UnityEngine;

namespace Wave.SpawnPosition.Shape
{
    /// <summary>
    /// Spreads the spawns evenly round a circle of the given radius, starting at startAngle degrees
    /// and going counter-clockwise, then shifts them by offset and baseOffset. A single spawn goes to
    /// the centre.
    /// </summary>
    public class Circle : ShapeSpawnHandler
    {
        public float radius = 5f;
        public float startAngle;
        public Vector2 offset = Vector2.zero;

        public override void Spawn(SpawnData data)
        {
            if (data.Spawner == null || data.TotalCount <= 0)
            {
                Debug.LogError("Invalid SpawnData");
                return;
            }

            var position = GetPosition(data);
            data.Spawner.SpawnObject(data, position);
        }

        public override Vector2 GetPosition(SpawnData data)
        {
            if (data.TotalCount <= 1)
            {
                return offset + baseOffset;
            }

            float angle = (startAngle + 360f * data.CurrentCount / data.TotalCount) * Mathf.Deg2Rad;
            return new Vector2(Mathf.Cos(angle), Mathf.Sin(angle)) * radius + offset + baseOffset;
        }

        public override void OnSceneGUI(SpawnData data)
        {
        }
    }
}
