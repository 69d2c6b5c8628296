/*
 * Picks a grid slot from 12 to 15, since Random.Range excludes 16. When isGrouped is set,
 * Initialize chooses one slot that every spawn of the clip play shares; otherwise each spawn rolls
 * again.
 */
using UnityEngine;
using Wave.SpawnPosition.Grid;

namespace Wave.SpawnPosition.CenterWide
{
    public class Right : SpawnHandler
    {
        public bool isGrouped = true;
        private int _positionIndex;
        
        public override void Initialize()
        {
            _positionIndex = Random.Range(12, 16);
        }

        public override void Spawn(SpawnData data)
        {
            if (!isGrouped)
            {
                _positionIndex = Random.Range(12, 16);
            }
            var newPos = GridHelper.GetPosition(data, _positionIndex);
            data.Spawner.SpawnObject(data, newPos);
        }
    }
}
