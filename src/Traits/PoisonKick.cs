/*
 * Drops a gas cloud wherever the player's kick lands and puts poison stacks on the entities inside
 * it. On the RPC apply path it hooks the kick event and builds a floor-effect helper for the
 * player's attack targets. Each server-side kick is broadcast with RpcCreateFart, so every client
 * spawns the cloud through its own helper. The helper's ticks reach OnFartTick, and removal
 * unhooks the event and disposes both helpers.
 */
using System.Collections.Generic;
using CyvaVan.Util;
using CyvaVan.Util.Preset;
using Mirror;
using TraitHelpers = Helpers;
using UnityEngine;

namespace Traits
{
    public class PoisonKick : Trait
    {
        /// <summary>
        /// Both prefabs load lazily by path; the owner's toxic flag picks between them at apply
        /// time and again on every spawn.
        /// </summary>
        private readonly LazyResource<GameObject> _fartBombPrefab = new("Prefab/Fart");
        private readonly LazyResource<GameObject> _toxicFartBombPrefab = new("Prefab/ToxicFart");
        private TraitHelpers.KickTraitHelper _kickTraitHelper;
        /// <summary>
        /// Nullable struct that stays null when there is no owner or no prefab; later uses go
        /// through HasValue or ?. so spawning then does nothing.
        /// </summary>
        private TraitHelpers.FloorEffectHelper? _floorEffectHelper;

        float Duration => Data.Params[0];
        float FartHoldingTime => Data.Params[1];

        protected override void OnRpcApply()
        {
            if (!Player) return;

            Player.Kick.OnKickToeEvent += OnKick;

            _kickTraitHelper = TraitHelpers.KickTraitHelper.Create(this, Player);
            _kickTraitHelper.RpcApply();

            // With no owner no helper is built, so a kick still plays the sound and triggers
            // activation but spawns no cloud.
            if (!Owner) return;
            GameObject fartBombPrefab = Owner.IsToxicPoison ? _toxicFartBombPrefab.Value : _fartBombPrefab.Value;

            if (fartBombPrefab == null)
            {
                Debug.LogError($"FartBombPrefab is null");
                return;
            }

            // The helper is created with a 0.5-second tick and int.MaxValue, and the trait's
            // cancellation token is passed in.
            _floorEffectHelper = TraitHelpers.FloorEffectHelper.Create(
                OnFartTick,
                Player.AttackTargets,
                fartBombPrefab.GetComponent<GroupFart>(),
        0.5f, // 틱 주기
                int.MaxValue,
                TraitCancellationToken);
        }

        private void OnFartTick(IEnumerable<Entity> entities)
        {
            if (!Player) return;
            // Poison stacks are added only on the server; entities that are not LivingEntity are
            // skipped.
            if (!NetworkServer.active) return;

            foreach (Entity entity in entities)
            {
                if (entity is not LivingEntity target) continue;
                target.LastingEffectHolder.Add(new LastingEffects.PoisonStackEffect(Player, Duration));
            }
        }

        private void OnKick(Vector3 pos)
        {
            if (!NetworkServer.active) return;

            // The Vector3 narrows to Vector2 for the RPC, so z is dropped and SpawnFart receives z
            // of 0.
            RpcCreateFart(pos);
        }

        /// <summary>
        /// Any client may call this, not only the owner; the server rebroadcasts the cloud to all
        /// clients.
        /// </summary>
        [Command(requiresAuthority = false)]
        public void CmdCreateFart(Vector2 pos) => RpcCreateFart(pos);

        [ClientRpc]
        private void RpcCreateFart(Vector2 pos)
        {
            if (!Player) return;

            if (Player.isLocalPlayer)
            {
                MonoSingleton<SoundManager>.Instance.PlaySound(new SoundData
                {
                    SoundEnum = SoundEnum.Gas,
                    Position = pos,
                    Volume = 0.3f,
                    MinDistance = 0.2f,
                    MaxDistance = 6
                });
            }

            SpawnFart(pos);
        }

        protected override void OnRpcRemove()
        {
            if (Player) Player.Kick.OnKickToeEvent -= OnKick;
            _kickTraitHelper?.Dispose();
            _floorEffectHelper?.Dispose();
        }

        private void SpawnFart(Vector3 position)
        {
            TriggerActivateTrait();

            GameObject fartBombPrefab = Owner?.IsToxicPoison == true ? _toxicFartBombPrefab.Value : _fartBombPrefab.Value;
            if (fartBombPrefab == null)
            {
                Debug.LogError($"FartBombPrefab is null");
                return;
            }
            // Value returns a copy of the struct, so Effect is set on that copy and the copy is
            // written back, or the change would be lost.
            if (_floorEffectHelper.HasValue)
            {
                var floorEffectHelper = _floorEffectHelper.Value;
                floorEffectHelper.Effect = fartBombPrefab.GetComponent<GroupFart>();
                _floorEffectHelper = floorEffectHelper;
            }

            _floorEffectHelper?.Spawn(position, 1, FartHoldingTime);
        }
    }
}
