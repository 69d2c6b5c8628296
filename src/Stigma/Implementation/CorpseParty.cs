/*
 * While active, this stigma makes dead players' graves summon monsters. Each client that runs the
 * RPC apply step builds a weighted list of monster ids and listens for player deaths. Each death
 * starts a loop that lasts while the player stays dead and the stigma is not removed. On each
 * tick, if the tombstone is present and its item is not held, the server spawns a conjuring
 * spawner near the body with an id picked from that list.
 */
using System;
using System.Collections.Generic;
using Cysharp.Threading.Tasks;
using Data;
using CyvaVan.Util;
using Mirror;
using UnityEngine;

namespace Stigma.Implementation
{
    public class CorpseParty : Stigma<bool>
    {
        /// <summary>
        /// Loaded from the resource path on first use and shared by every instance.
        /// </summary>
        private static readonly LazyResource<Traits.ConjuringSpawner> Spawner =
            new LazyResource<Traits.ConjuringSpawner>("Network/Traits/Conjuring/ConjuringSpawner");

        protected override string UpgradeId => "Stigma_CorpseParty";
        protected override bool InitialState => false;
        protected override bool ConditionObjective(bool state) => state;

        private float SpawnDistanceMin => Data.Params[1];

        /// <summary>
        /// Upper bound of the spawn ring; the lower bound comes from the second data parameter.
        /// </summary>
        private const float SpawnDistanceMax = 2f;

        private float SpawnRateMin => Data.Params[2];

        private float SpawnRateMax => Data.Params[3];

        private float MeleeRatio => Data.Params[4];

        private float BangRatio => Data.Params[5];

        /// <summary>
        /// Rebuilt on each apply; how often an id repeats in the list sets its weight in
        /// RandomPick.
        /// </summary>
        private readonly List<string> _monsterIdList = new();

        /// <summary>
        /// Index 0 is the melee id and index 1 is the bang id, in this array and the next;
        /// OnRpcApply relies on that order.
        /// </summary>
        private readonly string[] _underworldMonsterIds = {"Entity_HellMeleeMonster_221", "Entity_HellMiniMonster_222"};

        private readonly string[] _monsterIds = {"Entity_MeleeMonster_03", "Entity_MiniMonster_32"};


        protected override void OnRpcApply()
        {
            base.OnRpcApply();
            _monsterIdList.Clear();

            // IsExist is checked first, so Instance is only read when an Underworld singleton
            // exists.
            var isUnderworld = NetworkSingleton<Floor.Underworld>.IsExist &&
                               NetworkSingleton<Floor.Underworld>.Instance.IsUnderworld.CurrentValue;

            var meleeMonsterId = isUnderworld ? _underworldMonsterIds[0] : _monsterIds[0];
            var bangMonsterId = isUnderworld ? _underworldMonsterIds[1] : _monsterIds[1];

            // The ratio is a float, so a fraction rounds up: 2.5 adds three copies (i = 0, 1 and 2
            // are all below 2.5).
            for (var i = 0; i < MeleeRatio; i++)
            {
                _monsterIdList.Add(meleeMonsterId);
            }

            for (var i = 0; i < BangRatio; i++)
            {
                _monsterIdList.Add(bangMonsterId);
            }

            foreach (var player in PlayerManager.Players)
            {
                player.Player.OnClientDeadEvent += OnPlayerDead;
            }
        }

        protected override void OnRpcRemove()
        {
            base.OnRpcRemove();
            foreach (var player in PlayerManager.Players)
            {
                player.Player.OnClientDeadEvent -= OnPlayerDead;
            }
        }

        private void OnPlayerDead(AttackEvent attackEvent)
        {
            if (attackEvent.target is not Player player)
            {
                return;
            }

            SpawnTask(player).Forget();
        }

        private async UniTask SpawnTask(Player player)
        {
            // Waits a random 1 to N seconds between ticks; removing the stigma cancels the token
            // and ends the wait early.
            while (!RemoveCancellationToken.IsCancellationRequested && player.IsDead)
            {
                await UniTask.WaitForSeconds(UnityEngine.Random.Range(SpawnRateMin, SpawnRateMax),
                    cancellationToken: RemoveCancellationToken);
                // Checked again after the wait, because the player may have been destroyed or
                // revived in the meantime.
                if (player == null || !player.IsDead)
                {
                    return;
                }

                // A missing, disabled or carried tombstone skips this tick but keeps the loop
                // running.
                if (player.Tombstone == null || !player.Tombstone.enabled || player.Tombstone.TombStoneItem.IsHeld)
                {
                    continue;
                }

                var dir = UnityEngine.Random.insideUnitCircle.normalized;
                // The point lies at a random distance between SpawnDistanceMin and 2 units from
                // the feet, in a random unit direction.
                var spawnPos = (Vector2) player.PlayerFootTransform.position +
                               UnityEngine.Random.Range(SpawnDistanceMin, SpawnDistanceMax) * dir;

                var monsterId = _monsterIdList.RandomPick();
                // Every client runs the loop, but only the server spawns, so each monster is
                // created once.
                if (NetworkServer.active)
                {
                    NetworkPoolManager.Get(Spawner.Value, spawnPos, Quaternion.identity)
                        .SetId(monsterId);
                }
            }
        }
    }
}
