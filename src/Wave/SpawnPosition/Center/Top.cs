/*
 * A spawn handler that puts every entity at grid slot 37, which the spawner turns into a position.
 */
using Wave.SpawnPosition.Grid;

namespace Wave.SpawnPosition.Center
{
    public class Top : SpawnHandler
    {
        public override void Spawn(SpawnData data)
        {
            var newPos = GridHelper.GetPosition(data, 37);
            data.Spawner.SpawnObject(data, newPos);
        }
    }
}
