using System;
using UnityEngine;
using Wave.SpawnPosition;

namespace Wave.TargetSelector
{
    /// <summary>
    /// Leaves the spawned object to pick its own target.
    /// </summary>
    [Serializable]
    public class None : TargetHandler
    {
        public override void Handle(GameObject spawnObject, SpawnData data)
        {
        }
    }
}
