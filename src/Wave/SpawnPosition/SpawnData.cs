using UnityEngine;

namespace Wave.SpawnPosition
{
    /// <summary>
    /// One spawn request of a timeline clip: which prefab, the spawner that places it, and where it
    /// falls in the clip's count (CurrentCount of TotalCount), which shape handlers turn into a position.
    /// </summary>
    public struct SpawnData
    {
        public ISpawner Spawner;
        public int TotalCount;
        public int CurrentCount;
        public GameObject Prefab;
        public SoundEnum Sound;
        public PingType PingType;
        public SummonType SummonType;
        public GroupData Group;
        public float ToStopDelay;
        public float StopDuration;
        public float PlayerDetectRange;
        public Wave.TargetSelector.TargetHandler TargetHandler;
    }
}
