/*
 * Gives the player a chance, when they kill a monster, to lay a row of flame floor patches on
 * every client. Any entity standing in a patch receives a burn stack on the server.
 * FloorEffectHelper is created on apply with OnFlameTick as its tick callback and the player's
 * attack targets. It is disposed on remove together with the death subscription.
 */
using System.Collections.Generic;
using Cysharp.Threading.Tasks;
using InGameEvent.LivingEntity;
using SkillComponents.GroupFart;
using Mirror;
using Helpers;

using UnityEngine;

using CyvaVan.Util;
using LastingEffects;

namespace Traits
{
    public class ElectricHunt : Trait
    {
        private readonly LazyResource<GameObject> _flameFloorEffect = "Network/FlameFloor";
        private readonly LazyResource<GameObject> _blueFlameFloorEffect = "Network/BlueFlameFloor";
        private float Chance => Data.Params[0];
        private float HoldingTime => Data.Params[1];
        private float Duration => Data.Params[2];
        private float Count => Data.Params[3];

        private FloorEffectHelper _floorEffectHelper;
        protected override void OnRpcApply()
        {
            GameEvent.Subscribe<DeathEvent>(OnDeath);
            
            // The blue flame choice is read here and again before each spawn, so the effect
            // follows the owner's current setting.
            var floorEffect = Owner.IsBlueFlame ? _blueFlameFloorEffect.Value : _flameFloorEffect.Value;
            _floorEffectHelper = FloorEffectHelper.Create(OnFlameTick, Player.AttackTargets, floorEffect.GetComponent<GroupFart>(), 0.5f, int.MaxValue, TraitCancellationToken);
        }

        private void OnFlameTick(IEnumerable<Entity> entities)
        {
            if (!NetworkServer.active) return;
            foreach (var e in entities)
            {
                // Only living entities can carry a burn effect; other entities in the flames are
                // skipped.
                if(e is LivingEntity le)
                    le.LastingEffectHolder.Add(new BurnStackEffect(Player, Duration));
            }
        }

        private void OnDeath(DeathEvent deathEvent)
        {
            if (!NetworkServer.active)
                return;

            if (deathEvent.Attacker != Player)
                return;
            
            if(Player.Stat.IsLucky(Player, Chance) == false)
                return;
            
            SpawnFlames(deathEvent);
        }

        private void SpawnFlames(DeathEvent deathEvent)
        {
            var entity = deathEvent.Target;
            // Non-monster deaths are ignored, even though the luck roll has already been made.
            if(entity.Data.EntityType.HasFlagNonAlloc(EntityType.Monster) == false)
                return;
            
            // With no death direction, the row runs from the player through the victim's center.
            var direction = deathEvent.Direction == Vector2.zero
                ? (entity.CenterPos - Player.CenterPos).normalized : deathEvent.Direction;
            var targetPos = entity.CenterPos;
            
            RpcSpawnFlames(targetPos, direction);
            this.TriggerActivateTraitServer();
        }

        [ClientRpc]
        private void RpcSpawnFlames(Vector2 targetPos, Vector2 direction)
        {
            SpawnFlamesAsync(targetPos, direction).Forget();
        }

        private async UniTask SpawnFlamesAsync(Vector2 targetPos, Vector2 direction)
        {
            var flameFloor = Owner.IsBlueFlame ? _blueFlameFloorEffect.Value : _flameFloorEffect.Value;
            _floorEffectHelper.Effect = flameFloor.GetComponent<GroupFart>();
            // Spawns Count patches one unit apart, 100 ms apart. With Count 3 and direction (1,0),
            // patches appear at the target, then +1 and +2 along x.
            for (int i = 0; i < Count; i++)
            {
                var position = targetPos + direction * i;

                _floorEffectHelper.Spawn(position, 0.6f, HoldingTime);
                await UniTask.Delay(100);
                
            }
        }

        protected override void OnRpcRemove()
        {
            GameEvent.Unsubscribe<DeathEvent>(OnDeath);
            _floorEffectHelper.Dispose();
        }
    }
}
