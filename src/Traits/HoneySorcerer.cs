/*
 * Spawns a random number of friend entities for the player on each roll; OnRpcApply subscribes to
 * the roll event and OnRpcRemove unsubscribes.
 */
using Helpers;

namespace Traits
{
    public class HoneySorcerer : Trait
    {
        private float _ => Data.Params[0];
        private int MinCount => (int)Data.Params[1];
        private int MaxCount => (int)Data.Params[2];

        protected override void OnRpcApply()
        {
            Player.PlayerRoll.OnRpcRoll += OnRoll;
        }

        private void OnRoll(UnityEngine.Vector3 direction)
        {
            this.TriggerActivateTrait();
            // The integer Random.Range excludes its maximum, so MinCount 2 and MaxCount 5 give 2,
            // 3 or 4 spawns.
            var spawnCount = UnityEngine.Random.Range(MinCount, MaxCount);
            for (int i = 0; i < spawnCount; i++)
            {
                if (Mirror.NetworkServer.active)
                    FriendHelper.SpawnFriend(Player, "Entity_BeeFriend_139");
            }
        }

        protected override void OnRpcRemove()
        {
            this.Player.PlayerRoll.OnRpcRoll -= OnRoll;
        }
    }
}
