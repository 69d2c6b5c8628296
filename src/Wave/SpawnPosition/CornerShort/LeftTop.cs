using UnityEngine;
using Wave.SpawnPosition.Grid;

namespace Wave.SpawnPosition.CornerShort
{
    /// <summary>
    /// A coin flip chooses slots 34 to 35 or 0 to 2, because this corner spans the point where the
    /// numbering wraps. When grouped, the choice is kept from Initialize.
    /// </summary>
    public class LeftTop : SpawnHandler
    {
        public bool isGrouped = true;
        private int _positionIndex;
        
        public override void Initialize()
        {
            _positionIndex = Random.Range(0, 2) == 0 ? Random.Range(34, 36) : Random.Range(0, 3);
        }

        public override void Spawn(SpawnData data)
        {
            if (!isGrouped)
            {
                _positionIndex = Random.Range(0, 2) == 0 ? Random.Range(34, 36) : Random.Range(0, 3);
            }
            var newPos = GridHelper.GetPosition(data, _positionIndex);
            data.Spawner.SpawnObject(data, newPos);
        }
    }
}
