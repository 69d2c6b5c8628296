/*
 * Puts every spawned entity at the one grid slot set in index, which the spawner turns into a
 * position.
 */
namespace Wave.SpawnPosition.Grid
{
    public class Single : SpawnHandler
    {
        public int index;

        public override void Spawn(SpawnData data)
        {
            var newPos = GridHelper.GetPosition(data, index);
            data.Spawner.SpawnObject(data, newPos);
        }
    }
}
