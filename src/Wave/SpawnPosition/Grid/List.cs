/*
 * Picks grid slots from the positions array. When isGrouped is set, Initialize draws one entry
 * that every spawn reuses; otherwise each spawn draws a random entry. When ungrouped, Initialize
 * leaves the slot untouched.
 */
using UnityEngine;

namespace Wave.SpawnPosition.Grid
{
    public class List : SpawnHandler
    {
        public bool isGrouped = true;
        public int[] positions;
        private int _positionIndex;
        
        public override void Initialize()
        {
            if (isGrouped)
            {
                _positionIndex =positions[Random.Range(0, positions.Length)];
            }
        }

        public override void Spawn(SpawnData data)
        {
            if (!isGrouped)
            {
                _positionIndex =positions[Random.Range(0, positions.Length)];
            }
            var newPos = GridHelper.GetPosition(data, _positionIndex);
            data.Spawner.SpawnObject(data, newPos);
        }
    }
}
