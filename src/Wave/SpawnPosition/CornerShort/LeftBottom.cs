/*
 * Picks a grid slot from 25 to 29, since Random.Range excludes 30. When isGrouped is set,
 * Initialize chooses one slot that every spawn of the clip play shares; otherwise each spawn rolls
 * again.
 */
using UnityEngine;
using Wave.SpawnPosition.Grid;

namespace Wave.SpawnPosition.CornerShort
{
    public class LeftBottom : SpawnHandler
    {
        public bool isGrouped = true;
        private int _positionIndex;
        
        public override void Initialize()
        {
            _positionIndex = Random.Range(25, 30);
        }

        public override void Spawn(SpawnData data)
        {
            if (!isGrouped)
            {
                _positionIndex = Random.Range(25, 30);
            }
            var newPos = GridHelper.GetPosition(data, _positionIndex);
            data.Spawner.SpawnObject(data, newPos);
        }
    }
}
