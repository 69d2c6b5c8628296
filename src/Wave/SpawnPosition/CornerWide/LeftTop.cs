using UnityEngine;
using Wave.SpawnPosition.Grid;

namespace Wave.SpawnPosition.CornerWide
{
    /// <summary>
    /// A coin flip chooses slots 32 to 35 or 0 to 4, because this corner spans the point where the
    /// numbering wraps. When grouped, the choice is kept from Initialize.
    /// </summary>
    public class LeftTop : SpawnHandler
    {
        public bool isGrouped = true;
        private int _positionIndex;
        
        public override void Initialize()
        {
            _positionIndex = Random.Range(0, 2) == 0 ? Random.Range(32, 36) : Random.Range(0, 5);
        }

        public override void Spawn(SpawnData data)
        {
            if (!isGrouped)
            {
                _positionIndex = Random.Range(0, 2) == 0 ? Random.Range(32, 36) : Random.Range(0, 5);
            }
            var newPos = GridHelper.GetPosition(data, _positionIndex);
            data.Spawner.SpawnObject(data, newPos);
        }
    }
}
