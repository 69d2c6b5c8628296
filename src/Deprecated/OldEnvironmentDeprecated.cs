/*
 * Holds MemoryPack-serializable copies of the spawn data tree (MonsterSpawnData, then
 * WaveDataList, EntitySpawnData, SpawnInfo and Range), each with a constructor that builds it from
 * the matching Environment.Data type. Converting the top object cascades downward, since each
 * constructor creates new child objects from the source's children rather than sharing them. The
 * parameterless constructors marked MemoryPackConstructor create the object used for
 * deserialization. Apart from SpawnInfo, which creates an empty Range, they leave every field at
 * its default.
 */
using System;
using System.Collections.Generic;
using MemoryPack;

namespace Deprecated
{
    // Moved Data to Environment.Data.
    [Serializable]
    [MemoryPackable]
    public partial class MonsterSpawnData
    {
        public List<WaveDataList> WaveData;

        public MonsterSpawnData(Environment.Data.MonsterSpawnData oldSpawnData)
        {
            WaveData = new List<WaveDataList>();

            // Source waves are copied in order, so wave indices match the source; a null source or
            // null WaveData list throws here.
            foreach (var waveData in oldSpawnData.WaveData)
                WaveData.Add(new WaveDataList(waveData));
        }

        [MemoryPackConstructor]
        public MonsterSpawnData()
        {
        }
    }

    // Moved Data to Environment.Data.
    [Serializable]
    [MemoryPackable]
    public partial class WaveDataList
    {
        public List<EntitySpawnData> EntitySpawnData;

        public WaveDataList(Environment.Data.WaveDataList oldWaveDataList)
        {
            EntitySpawnData = new List<EntitySpawnData>();

            foreach (var entitySpawnData in oldWaveDataList.EntitySpawnData)
                this.EntitySpawnData.Add(new EntitySpawnData(entitySpawnData));
        }

        [MemoryPackConstructor]
        public WaveDataList()
        {
        }
    }

    // Moved Data to Environment.Data.
    [Serializable]
    [MemoryPackable]
    public partial class EntitySpawnData
    {
        public List<string> MonsterIds;
        public List<SpawnInfo> SpawnInfos;

        public EntitySpawnData(Environment.Data.EntitySpawnData oldEntitySpawnData)
        {
            // A new list is built, so later changes to the source's ID list do not reach this
            // copy.
            MonsterIds = new List<string>(oldEntitySpawnData.MonsterIds);

            SpawnInfos = new List<SpawnInfo>();

            foreach (var spawnInfo in oldEntitySpawnData.SpawnInfos)
                SpawnInfos.Add(new SpawnInfo(spawnInfo));
        }

        [MemoryPackConstructor]
        public EntitySpawnData()
        {
        }
    }

    // Moved Data to Environment.Data.
    // Created - "Delay" & "SoundEnum"
    // You should specify the Delay after using this method.
    // Default "Delay" is 8
    // "SoundEnum" is None when you call this method
    [Serializable]
    [MemoryPackable]
    public partial class SpawnInfo
    {
        public float Delay;
        public int Count;
        public string SpawnType;
        public Range Range;
        public SoundEnum SoundEnum;

        public SpawnInfo(Environment.Data.SpawnInfo oldSpawnInfo)
        {
            // Count and SpawnType come from the source, but Delay is never read from it.
            Delay = 8;
            Count = oldSpawnInfo.Count;
            SpawnType = oldSpawnInfo.SpawnType;
            // A new Range is built so the copy does not share the source's Range object.
            Range = new Range(oldSpawnInfo.Range);
            SoundEnum = SoundEnum.None;
        }

        [MemoryPackConstructor]
        public SpawnInfo()
        {
            // A SpawnInfo made with this constructor starts with a non-null Range whose Left and
            // Right are 0.
            Range = new Range();
        }
    }

    // Moved Data to Environment.Data.
    [Serializable]
    [MemoryPackable]
    public partial class Range
    {
        public float Left;
        public float Right;

        public Range(Environment.Data.Range oldRange)
        {
            Left = oldRange.Left;
            Right = oldRange.Right;
        }

        [MemoryPackConstructor]
        public Range()
        {
        }
    }
}
