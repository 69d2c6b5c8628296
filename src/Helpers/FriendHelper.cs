/*
 * Spawns, tracks and caps server-side friend entities for each owning player. SpawnFriend checks
 * the database entry and then spawns as many copies as the owner's multiplier allows. Each new
 * friend is recorded and drops itself from the list on death. When a capped id goes over its
 * limit, the oldest tracked friend is killed. The multipliers are reset on scene change, while
 * ClearFriends releases every tracked friend.
 */
using System.Collections.Generic;
using Data;
using Friends;
using CyvaVan.Data;
using Mirror;
using UnityEngine;

namespace Helpers
{
    public struct FriendHelper
    {
        /// <summary>
        /// Registered before the first scene loads, so the handler covers every later scene switch.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
        private static void Initialize()
        {
            // clear the cached data when the scene changes.
            UnityEngine.SceneManagement.SceneManager.activeSceneChanged += (_, _) =>
            {
                // Only the multipliers are reset here. The spawned-friend lists survive until
                // ClearFriends.
                FriendCountMultiplier.Clear();
            };
        }

        /// <summary>
        /// A missing entry counts as a multiplier of 1.
        /// </summary>
        private static readonly Dictionary<Player, float> FriendCountMultiplier = new();
        private static readonly Dictionary<Player, List<Friend>> SpawnedFriends = new();

        /// <summary>
        /// Per-id caps. An id not listed has no cap.
        /// </summary>
        private static readonly Dictionary<string, uint> MaxFriendCount = new()
        {
            { "Entity_HealFriend_139", 5 },
            { "Entity_ProjectileFriend_139", 5 },
            { "Entity_BeeFriend_139", 5 },
            { "Entity_BombFriend_139", 1 }
        };

        public static void SetFriendCountMultiplier(Player player, float value)
        {
            FriendCountMultiplier[player] = value;
        }

        public static float GetFriendCountMultiplier(Player player)
        {
            return FriendCountMultiplier.GetValueOrDefault(player, 1);
        }

        public static bool CanSpawnMore(Player owner, string id)
        {
            var max = MaxFriendCount.GetValueOrDefault(id, 0U);
            if (max == 0) return true;
            // The cap counts every friend the owner has, not only friends of this id. With cap 5
            // and four tracked friends this gives true; with no list yet it gives true.
            return SpawnedFriends.TryGetValue(owner, out var list) && list != null ? list.Count < max : 0 < max;
        }

        /// <summary>
        /// Returns each live friend to the network pool and then forgets every owner's list.
        /// </summary>
        public static void ClearFriends()
        {
            foreach (var kvp in SpawnedFriends)
                foreach (var friend in kvp.Value)
                    if (friend != null)
                        NetworkPoolManager.Release(friend.gameObject);

            SpawnedFriends.Clear();
        }

        [ServerCallback]
        public static void SpawnFriend(Player owner, string id, Vector3 position)
        {
            // Repeats the server check so that a direct call on a client spawns nothing.
            if (!NetworkServer.active) return;

            var entity = Database.Search<Data.Entity>(id);
            if (entity == null)
            {
                Debug.LogError($"Entity not found: {id}");
                return;
            }

            if (!entity.EntityType.HasFlagNonAlloc(EntityType.Friend))
            {
                Debug.LogError($"Entity is not friend: {id}");
                return;
            }

            if (entity.Prefab.Value == null)
            {
                Debug.LogError($"Entity prefab is null: {id}");
                return;
            }

            // The float multiplier sets the loop count. A multiplier of 1.5 runs i = 0 and 1,
            // giving two friends, and a multiplier of 0 spawns none.
            for (var i = 0; i < FriendCountMultiplier.GetValueOrDefault(owner, 1); i++)
            {
                var entityObject = NetworkPoolManager.Get(entity.Prefab.Value, position,
                    Quaternion.identity);
                // Marks the summon as manager-spawned before the friend is tracked.
                if (entityObject.TryGetComponent<ISummonable>(out var summonable))
                    summonable.SummonType = SummonType.Manager;
                var friend = entityObject.GetComponent<Friend>();
                if (friend == null)
                {
                    Debug.LogError($"Friend component not found: {id}");
                    // Returning here stops the remaining copies too, and the pooled object already
                    // taken is not released.
                    return;
                }

                SpawnedFriends.GetOrAdd(owner).Add(friend);

                // The local function captures this friend and owner, so each friend removes
                // exactly itself and unhooks its own handler.
                void OnDead(AttackEvent _)
                {
                    friend.CurrentEntity.OnClientDeadEvent -= OnDead;
                    if (SpawnedFriends.TryGetValue(owner, out var ownerFriends))
                        ownerFriends.Remove(friend);
                }

                friend.CurrentEntity.OnClientDeadEvent += OnDead;
                // Example: with cap 1 for the bomb friend, a second spawn makes the count 2, so
                // the first tracked friend is taken out of the list and killed.
                if (MaxFriendCount.TryGetValue(id, out var maxCount) && SpawnedFriends[owner].Count > maxCount)
                {
                    var removedFriend = SpawnedFriends[owner][0];
                    SpawnedFriends[owner].RemoveAt(0);
                    removedFriend.CurrentEntity.Kill();
                }

                // The owner is set last, after any over-cap kill.
                friend.SetOwner(owner);
            }
        }

        public static void SpawnFriend(Player owner, string id)
        {
            SpawnFriend(owner, id, owner.transform.position);
        }
    }
}
