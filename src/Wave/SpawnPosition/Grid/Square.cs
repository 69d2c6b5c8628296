/*
 * Picks a grid slot from 0 to 35, since Random.Range excludes 36. When isGrouped is set,
 * Initialize chooses one slot for every spawn; otherwise each spawn rolls again.
 */
using UnityEngine;

namespace Wave.SpawnPosition.Grid
{
    public class Square : SpawnHandler
    {
        public bool isGrouped = true;
        private int _positionIndex;
        
        public override void Initialize()
        {
            _positionIndex = Random.Range(0, 36);
        }

        public override void Spawn(SpawnData data)
        {
            if (!isGrouped)
            {
                _positionIndex = Random.Range(0, 36);
            }
            
            var newPos = GridHelper.GetPosition(data, _positionIndex);
            data.Spawner.SpawnObject(data, newPos);
        }
    }
}
