/*
 * Picks a grid slot from 7 to 11, since Random.Range excludes 12. When isGrouped is set,
 * Initialize chooses one slot that every spawn of the clip play shares; otherwise each spawn rolls
 * again.
 */
using UnityEngine;
using Wave.SpawnPosition.Grid;

namespace Wave.SpawnPosition.CornerShort
{
    public class RightTop : SpawnHandler
    {
        public bool isGrouped = true;
        private int _positionIndex;
        
        public override void Initialize()
        {
            _positionIndex = Random.Range(7, 12);
        }

        public override void Spawn(SpawnData data)
        {
            if (!isGrouped)
            {
                _positionIndex = Random.Range(7, 12);
            }
            var newPos = GridHelper.GetPosition(data, _positionIndex);
            data.Spawner.SpawnObject(data, newPos);
        }
    }
}
