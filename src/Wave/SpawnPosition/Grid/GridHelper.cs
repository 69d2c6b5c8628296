/*
 * Turns a grid slot index into a world position by asking the spawner held in the SpawnData.
 */
using UnityEngine;

namespace Wave.SpawnPosition.Grid
{
    public static class GridHelper
    {
        public static Vector3 GetPosition(SpawnData data, int position)
        {
            return data.Spawner.GetGridSpawnPosition(position);
        }
    }
}
