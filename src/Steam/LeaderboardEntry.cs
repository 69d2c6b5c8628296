/*
 * Converts a Steamworks leaderboard entry into the game's own form. The score is read as a time,
 * and up to four team member Steam ids are unpacked from the entry's detail values.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Steam
{
    public struct LeaderboardEntry
    {
        public int Rank;
        public uint Time;
        public Steamworks.Friend Player;

        public List<Steamworks.Friend> TeamMembers;

        public static LeaderboardEntry FromSteamLeaderboardEntry(Steamworks.Data.LeaderboardEntry entry)
        {
            List<Steamworks.Friend> friends = new List<Steamworks.Friend>();
            
            
            if (entry.Details == null)
            {
                return new LeaderboardEntry
                {
                    Time = (uint)entry.Score,
                    Rank = entry.GlobalRank,
                    Player = entry.User,
                    TeamMembers = friends,
                };
            }

            // Reads the details eight at a time, casts each value to a byte, and joins the eight
            // bytes into one 64-bit id in BitConverter's platform byte order. Example: with 20
            // values, groups start at 0 and 8; at 16, index 23 is past the end, so the partial
            // group is dropped.
            for (int i = 0; i < entry.Details.Length; i += 8) 
            {

                if(i + 7 >= entry.Details.Length)
                    break;
                
                if (friends.Count >= 4)
                {
                    break;
                }
                
                UInt64 steamId = BitConverter.ToUInt64(new[]
                    {(byte)entry.Details[i], (byte)entry.Details[i + 1], (byte)entry.Details[i + 2], (byte)entry.Details[i + 3],
                        (byte)entry.Details[i + 4], (byte)entry.Details[i + 5], (byte)entry.Details[i + 6], (byte)entry.Details[i + 7]}, 0);
              
              
                // Zero ids are skipped and do not count toward the limit of four.
                if(steamId == 0)
                    continue;
                var friend = new Steamworks.Friend(steamId);
                
                friends.Add(friend);
            }
            
            return new LeaderboardEntry
            {
                Time = (uint)entry.Score,
                Rank = entry.GlobalRank,
                Player = entry.User,
                TeamMembers = friends,
            };
        }
    }
}
