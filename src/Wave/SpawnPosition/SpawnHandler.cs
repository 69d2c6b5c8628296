using System;

namespace Wave.SpawnPosition
{
    /// <summary>
    /// Decides where a clip's spawns go. Initialize runs once when the clip starts playing, Spawn once
    /// per spawn due.
    /// </summary>
    [Serializable]
    public abstract class SpawnHandler
    {
        public virtual void Initialize()
        {
        }

        public abstract void Spawn(SpawnData data);
    }
}
