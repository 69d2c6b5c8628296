/*
 * Plain data describing monster spawning: a list of waves, each with a duration that defaults to
 * 60 and entity groups pairing monster ids with spawn entries. Each entry holds a delay, a count,
 * a spawn type string, ping and sound choices, and a two-float Range. MemoryPack generates the
 * serialization code for these partial classes.
 */
using System;
using System.Collections.Generic;
using JetBrains.Annotations;
using MemoryPack;

namespace Environment.Data {
    [Serializable]
    [MemoryPackable]
    public partial class MonsterSpawnData {
        public List<WaveDataList> WaveData;
    }

    [Serializable]
    [MemoryPackable]
    public partial class WaveDataList {
        public float Duration = 60f;
        public List<EntitySpawnData> EntitySpawnData;
    }

    [Serializable]
    [MemoryPackable]
    public partial class EntitySpawnData {
        public List<string> MonsterIds;
        public List<SpawnInfo> SpawnInfos;
    }

    [Serializable]
    [MemoryPackable]
    public partial class SpawnInfo {
        public PingType PingType = PingType.None;
        public SoundEnum SoundEnum = SoundEnum.None;
        public float Delay = 0f;
        public int Count = 0;
        public string SpawnType;
        /// <summary>
        /// The Range starts as a new instance, so it is never null on a fresh object, unlike the
        /// lists, which have no initializer.
        /// </summary>
        public Range Range = new Range();
    }

    [Serializable]
    [MemoryPackable]
    public partial class Range {
        public float Left;
        public float Right;
    }
}
