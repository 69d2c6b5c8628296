/*
 * Chooses which room a door leads to by picking among groups of room logic by weight, and routes
 * room-entry notices to the logic that owns each room. Initialize must run first: it loads the
 * five logic groups (combat, event, angel, devil, ending), initializes each logic and builds the
 * room-id index that RoomEntered and GetLogicByRoom read. Get maps a door id to one group, picks
 * an active logic in it by weight and asks that logic for a room.
 */
using System;
using System.Collections.Generic;
using Floor.Logic;

using CyvaVan.Data;

using ZLinq;

using R3;

using UnityEngine;

using CombatLogic = Floor.CombatRoomLogic.GetAllCombatRoomLogic;
using EventLogic = Floor.EventRoomLogic.GetAllEventRoomLogic;
using AngelLogic = Floor.AngelRoomLogic.GetAllAngelRoomLogic;
using DevilLogic = Floor.DevilRoomLogic.GetAllDevilRoomLogic;
using EndingLogic = Floor.EndingRoomLogic.GetAllEndingRoomLogic;

namespace Floor
{
    public class RoomRatioController
    {
        private RoomLogicBase[] _combatLogics = Array.Empty<RoomLogicBase>();
        private RoomLogicBase[] _eventLogics  = Array.Empty<RoomLogicBase>();
        private RoomLogicBase[] _angelLogics  = Array.Empty<RoomLogicBase>();
        private RoomLogicBase[] _devilLogics  = Array.Empty<RoomLogicBase>();
        private RoomLogicBase[] _endingLogics = Array.Empty<RoomLogicBase>();
        private IDisposable _floorSubscription;

        private readonly Dictionary<string, RoomLogicBase> _roomToLogic = new ();

        /// <summary>
        /// Builds a new array on every access, in the order combat, event, angel, devil, ending.
        /// </summary>
        private RoomLogicBase[] AllLogics =>
            _combatLogics.Concat(_eventLogics).Concat(_angelLogics)
                .Concat(_devilLogics).Concat(_endingLogics).ToArray();

        /// <summary>
        /// Picks among the active logics by weight, subtracting each weight from a random value
        /// until the value falls below one. With weights 2 and 3 and a roll of 3.5, the first check
        /// fails, the value drops to 1.5, and the second logic is returned. With no active logics
        /// the loop never runs and the exception is thrown.
        /// </summary>
        private RoomLogicBase GetRandomLogic(RoomLogicBase[] logics)
        {
            var activeRoomLogics = logics.Where(x => x.IsActive).ToArray();

            var totalWeight = activeRoomLogics.Sum(x => x.Weight);
            var randomValue = UnityEngine.Random.Range(0f, totalWeight);

            foreach (var item in activeRoomLogics)
            {
                if (randomValue < item.Weight)
                {
                    return item;
                }

                randomValue -= item.Weight;
            }

            throw new InvalidOperationException("Unreachable");
        }

        public RoomLogicBase GetLogicByRoom(string roomId)
        {
            _ = Database.Search<Data.Underworld.Room>(roomId);
            // Throws KeyNotFoundException if Initialize did not register the room.
            return _roomToLogic[roomId];
        }

        public void Initialize()
        {
            _combatLogics = CombatLogic.GetAll();
            _eventLogics = EventLogic.GetAll();
            _angelLogics = AngelLogic.GetAll();
            _devilLogics = DevilLogic.GetAll();
            _endingLogics = EndingLogic.GetAll();

            foreach (var logic in AllLogics)
            {
                logic.Initialize();
                foreach (var room in logic.Rooms.Values)
                {
                    // If two logics list the same room id, the later one in AllLogics order keeps
                    // the mapping.
                    _roomToLogic[room.RoomId] = logic;
                }
            }
        }

        public void RoomEntered(Data.Underworld.Room room)
        {
            // Every room entry counts down each logic's InactiveCounter and stops at zero. This
            // happens even when the entered room has no owning logic.
            foreach (var logic in AllLogics)
            {
                if (logic.InactiveCounter > 0)
                {
                    --logic.InactiveCounter;
                }
            }

            if (!_roomToLogic.TryGetValue(room.Id, out var logicBase)) return;

            logicBase.OnRoomEntered(logicBase.Rooms[room.Id]);
        }

        /// <summary>
        /// Only dispose
        /// </summary>
        public void Dispose()
        {
            _floorSubscription?.Dispose();
            _floorSubscription = null;
        }

        public Data.Underworld.Room Get(Data.Underworld.Door door)
        {
            // An unknown door id throws rather than falling back to a group.
            RoomLogicBase[] logics = door.Id switch
            {
                "Door_RandomCombat"     => _combatLogics,
                "Door_RandomEncounter"  => _eventLogics,
                "Door_Haven"            => _angelLogics,
                "Door_Hell"             => _devilLogics,
                "Door_Ending"           => _endingLogics,
                _ => throw new InvalidOperationException(
                         $"No room logic found for door {door.Id}"),
            };

            return GetRandomLogic(logics).GetRoom();
        }

        public Data.Underworld.Room Get(string doorId)
        {
            RoomLogicBase[] logics = doorId switch
            {
                "Door_RandomCombat"     => _combatLogics,
                "Door_RandomEncounter"  => _eventLogics,
                "Door_Haven"            => _angelLogics,
                "Door_Hell"             => _devilLogics,
                "Door_Ending"           => _endingLogics,
                _ => throw new InvalidOperationException(
                         $"No room logic found for door {doorId}"),
            };

            return GetRandomLogic(logics).GetRoom();
        }
    }
}
