/*
 * Spawns items on each underworld floor once it is ready. Initialize stores the Underworld and
 * subscribes to its floor-ready event. The handler finds the current map's GridSystem, searching
 * inactive children too, stores it in the inherited gridSystem field and starts
 * UnderworldSpawnAsync without awaiting it. OnDestroy unsubscribes.
 */
using Cysharp.Threading.Tasks;
using UnityEngine;

namespace Floor
{
    public class UnderworldItemSpawner : BaseItemSpawner
    {
        [SerializeField] private Underworld underworld;

        public void Initialize(Underworld underworldReference)
        {
            underworld = underworldReference;
            underworld.FloorReadyEvent += OnFloorReady;
        }

        private void OnFloorReady()
        {
            UnderworldMap currentMap = underworld.CurrentMap.CurrentValue;
            // With no map or no grid, nothing is spawned for this floor.
            if (currentMap == null) return;

            gridSystem = currentMap.GetComponentInChildren<GridSystem>(true);
            if (gridSystem == null) return;

            UnderworldSpawnAsync().Forget();
        }

        protected override void OnDestroy()
        {
            base.OnDestroy();
            if (underworld != null)
                underworld.FloorReadyEvent -= OnFloorReady;
        }
    }
}
