/*
 * Shared machinery for room groups. RoomData pairs a room id with a draw ratio and an active flag,
 * and RoomLogicBase keeps a group's rooms by id, its database weight and its cooldown. Initialize
 * loads the rooms and the weight, and GetRoom draws an active room by ratio. OnRoomEntered starts
 * the cooldown and counts the visit, and subclasses extend it to switch rooms off and on.
 */
using System.Collections.Generic;
using ZLinq;
using UnityEngine;
using Database = Data.Underworld.Room;

namespace Floor.Logic
{
    public class RoomData
    {
        public bool IsActive;
        public readonly string RoomId;
        public float Ratio;
        /// <summary>
        /// Looked up in the database on every access, not cached.
        /// </summary>
        public Database Room => CyvaVan.Data.Database.Search<Database>(RoomId);

        public RoomData(string roomId, float ratio, bool isActive = false)
        {
            RoomId = roomId;
            Ratio = ratio;
            IsActive = isActive;
        }
    }

    public abstract class RoomLogicBase
    {
        /// <summary>
        /// In this class the counter is set only by OnRoomEntered; the group counts as available
        /// only while it is zero.
        /// </summary>
        public bool IsActive => InactiveCounter == 0;
        public float Weight { get; private set; }
        public uint InactiveCounter;
        public uint VisitedCount { get; private set; }
        public readonly Dictionary<string, RoomData> Rooms = new Dictionary<string, RoomData>();
        public abstract string LogicId { get; }
        protected abstract RoomData[] InitialRooms { get; }

        private Data.Underworld.RoomGroup Data => CyvaVan.Data.Database.Search<Data.Underworld.RoomGroup>(LogicId);

        public virtual void Initialize()
        {
            foreach (var room in InitialRooms)
                Rooms[room.RoomId] = room;

            Weight = Data.Weight;
        }

        private void Reset()
        {
            // The subclasses' InitialRooms build new RoomData on each get, so refilling restores
            // every room's starting IsActive and ratio.
            Rooms.Clear();
            foreach (var room in InitialRooms)
                Rooms[room.RoomId] = room;
        }

        protected void ResetIfAllUnactive()
        {
            // An empty Rooms also counts as all inactive and triggers a reset.
            if (Rooms.Values.All(r => !r.IsActive))
                Reset();
        }

        public virtual void OnRoomEntered(RoomData roomData)
        {
            InactiveCounter = (uint)Data.FloorInterval;
            VisitedCount++;
        }

        public Database GetRoom()
        {
            var activeRooms = Rooms.Values.Where(r => r.IsActive)
                .ToArray();
            if (activeRooms.Length == 0)
                throw new System.InvalidOperationException("No active rooms available.");

            float totalRatio = activeRooms.Sum(r => r.Ratio);
            // Example with ratios 0.5, 0.3 and 0.2: the total is 1.0. A draw of 0.65 skips the
            // first room (0.65 ≥ 0.5) and leaves 0.15, which is below 0.3, so the second room is
            // returned.
            float random = Random.Range(0f, totalRatio);

            foreach (var room in activeRooms)
            {
                if (random < room.Ratio)
                    return room.Room;
                random -= room.Ratio;
            }

            throw new System.InvalidOperationException("Unreachable");
        }
    }
}
