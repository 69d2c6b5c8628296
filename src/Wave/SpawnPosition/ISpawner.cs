using UnityEngine;

namespace Wave.SpawnPosition
{
    /// <summary>
    /// What places a wave's spawns: the wave runner, resolver or manager that owns the grid spawn zone.
    /// </summary>
    public interface ISpawner
    {
        GameObject SpawnObject(SpawnData data, Vector3 position);
        Vector2 GetGridSpawnPosition(int position);
    }
}
