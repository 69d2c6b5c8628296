using System;
using UnityEngine;
using Wave.SpawnPosition;

namespace Wave.TargetSelector
{
    /// <summary>
    /// Chosen per spawn clip: runs on each spawned object once it is live on the client, to point it
    /// at its target.
    /// </summary>
    [Serializable]
    public abstract class TargetHandler
    {
        public abstract void Handle(GameObject spawnObject, SpawnData data);
    }

    /// <summary>Leaves the spawned object to find its own target.</summary>
    [Serializable]
    public class None : TargetHandler
    {
        public override void Handle(GameObject spawnObject, SpawnData data)
        {
        }
    }
}
