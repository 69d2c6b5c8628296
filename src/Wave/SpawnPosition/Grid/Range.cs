/*
 * Picks a grid slot from min to max inclusive, passing max + 1 because the int form of
 * Random.Range excludes its upper bound. When isGrouped is set, the slot from Initialize is kept;
 * otherwise each spawn rolls again.
 */
using UnityEngine;

namespace Wave.SpawnPosition.Grid
{
    public class Range : SpawnHandler
    {
        public bool isGrouped = true;
        public int max;
        public int min;
        private int _positionIndex;
        
        public override void Initialize()
        {
            _positionIndex = Random.Range(min, max + 1);
        }

        public override void Spawn(SpawnData data)
        {
            if (!isGrouped)
            {
                _positionIndex = Random.Range(min, max + 1);
            }
            var newPos = GridHelper.GetPosition(data, _positionIndex);
            data.Spawner.SpawnObject(data, newPos);
        }
    }
}
