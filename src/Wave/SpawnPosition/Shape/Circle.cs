using UnityEngine;

namespace Wave.SpawnPosition.Shape
{
    /// <summary>
    /// Places the spawns evenly around a circle of radius, starting at startAngle degrees, so 4 spawns
    /// land a quarter turn apart.
    /// </summary>
    public class Circle : ShapeSpawnHandler
    {
        public float radius = 5f;
        public float startAngle;

        public override void Spawn(SpawnData data)
        {
            if (data.Spawner == null || data.TotalCount <= 0)
            {
                Debug.LogError("Invalid SpawnData");
                return;
            }

            data.Spawner.SpawnObject(data, GetPosition(data));
        }

        public override Vector2 GetPosition(SpawnData data)
        {
            if (data.TotalCount <= 0)
            {
                return baseOffset;
            }

            float angle = (startAngle + 360f * data.CurrentCount / data.TotalCount) * Mathf.Deg2Rad;
            return new Vector2(Mathf.Cos(angle), Mathf.Sin(angle)) * radius + baseOffset;
        }

        public override void OnSceneGUI(SpawnData data)
        {
        }
    }
}
