using System.Collections.Generic;
using CyvaVan.Data;

namespace Data.Underworld
{
    /// <summary>Weights of door ids (or door preset ids) by room id.</summary>
    public class DoorRatioByRoom : ISheetData
    {
        [PrimaryKey] public string Id;
        public Dictionary<string, int> DoorRatios = new();
    }

    /// <summary>Weights of door preset ids by wave id.</summary>
    public class DoorPercent : ISheetData
    {
        [PrimaryKey] public string Id;
        public Dictionary<string, float> Percents = new();
    }

    /// <summary>Door ids of a door preset, and where each door stands (paired by index).</summary>
    public class DoorPresets : ISheetData
    {
        [PrimaryKey] public string Id;
        public string[] DoorIds = { };
        public UnityEngine.Vector2[] DoorPositions = { };
    }

    /// <summary>Weights of room ids behind a door.</summary>
    public class RoomRatioByDoor : ISheetData
    {
        [PrimaryKey] public string Id;
        public Dictionary<string, float> MapRatios = new();
    }

    /// <summary>How a floor changes the weight of a room id.</summary>
    public class RoomRatioByFloor : ISheetData
    {
        [PrimaryKey] public string Id;
        public Dictionary<string, StatCalculate> MapRatios = new();
    }

    /// <summary>A group of rooms: its weight and how many floors it rests after use.</summary>
    public class RoomGroup : ISheetData
    {
        [PrimaryKey] public string Id;
        public float Weight;
        public int FloorInterval;
    }

    /// <summary>A floor's number (as text) and its multipliers for monsters and bosses.</summary>
    public class Floor : ISheetData
    {
        [PrimaryKey] public string Id;
        public string FloorNumber;
        public float MaxHealthMultiplier = 1;
        public float AttackDamageMultiplier = 1;
        public float BossMaxHealthMultiplier = 1;
        public float BossAttackDamageMultiplier = 1;
    }
}
