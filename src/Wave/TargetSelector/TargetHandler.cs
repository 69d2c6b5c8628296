using System;
using UnityEngine;
using Wave.SpawnPosition;

namespace Wave.TargetSelector
{
    /// <summary>
    /// Gives a freshly spawned wave object its target once it is live on the client side.
    /// </summary>
    [Serializable]
    public abstract class TargetHandler
    {
        public abstract void Handle(GameObject spawnObject, SpawnData data);
    }
}
