/*
 * Waits for the Underworld's floor-resolve event and then calls SpawnElementAndReady. Awake
 * subscribes without running the base Awake, and OnDestroy unsubscribes.
 */
namespace Floor
{
    public class MapResolveNetworkElement : MapNetworkElement
    {
        protected override void Awake()
        {
            Underworld.Instance.FloorResolveEvent += OnFloorResolved;
        }
        
        private void OnFloorResolved()
        {
            SpawnElementAndReady();
        }
        
        private void OnDestroy()
        {
            Underworld.Instance.FloorResolveEvent -= OnFloorResolved;
        }
    }
}
