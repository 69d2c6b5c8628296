using UnityEngine;

namespace Wave.SpawnPosition.Shape
{
    /// <summary>
    /// A spawn handler that lays its spawns out on a shape; every position is shifted by baseOffset.
    /// </summary>
    public abstract class ShapeSpawnHandler : SpawnHandler
    {
        public Vector2 baseOffset;

        public abstract Vector2 GetPosition(SpawnData data);

        public abstract void OnSceneGUI(SpawnData data);
    }
}
