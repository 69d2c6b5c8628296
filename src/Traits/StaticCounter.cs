/*
 * When the player takes damage from a Hero-team attacker, lightning strikes the nearest living
 * enemies around the player's feet. The range scales with player size, and up to MaxCount targets
 * are picked by distance. The local player also sees a pooled range indicator, whose prefab
 * depends on IsBlueLightning. A DamagedTraitHelper is created on apply and disposed on removal.
 */
using CyvaVan.Util;
using Mirror;
using UnityEngine;
using ZLinq;

namespace Traits
{
    public class StaticCounter : Trait
    {
        private Helpers.DamagedTraitHelper _damagedTraitHelper;
        private float Range => Data.Params[0];
        /// <summary>
        /// Trait data stores the cap as a float; the cast truncates it, so 2.9 becomes 2.
        /// </summary>
        private int MaxCount => (int)Data.Params[1];
        private readonly LazyResource<GameObject> _blueLightningSkillRange = new("SkillRange/BlueLightningSkillRange");
        private readonly LazyResource<GameObject> _lightningSkillRange = new("SkillRange/LightningSkillRange");

        protected override void OnRpcApply()
        {
            Player.OnClientDamageTaken += OnClientDamageTaken;
            _damagedTraitHelper = Helpers.DamagedTraitHelper.Create(this, Player);
            _damagedTraitHelper.RpcApply();
        }

        void OnClientDamageTaken(AttackEvent attackEvent)
        {
            if (attackEvent.attacker == null) return;
            // Damage with no attacker, or from an attacker not on the Hero team, triggers nothing.
            if (attackEvent.attacker.Team != TeamType.Hero) return;

            var targetsAndPointInRange = EntityManager.GetAttackTargetsAndPointInRange(
                Player.AttackTargets,
                Range * (1 + Player.PlayerScaleController.PlayerScaleRatio / 5),
                Player.PlayerFootTransform.position);
            
            var selectedTargets = targetsAndPointInRange
                .Where(target => target.Key is LivingEntity le 
                                 && Player != le
                                 && EntityType.Enemy.HasFlagNonAlloc(le.EntityType)
                                 && le.IsDead == false)
                .OrderBy(target => Vector2.SqrMagnitude((Vector2)Player.PlayerFootTransform.position - ((LivingEntity)target.Key).CenterPos))
                .Take(MaxCount)
                .ToList();
            
            if (Player.isLocalPlayer && Player.isLocalPlayer)
            {
                var skillRange = PoolManager
                    .Get(Player.TraitHolder.IsBlueLightning ? _blueLightningSkillRange.Value : _lightningSkillRange.Value, Player.PlayerFootTransform.position)
                    .GetComponent<SkillRange>();
                
                skillRange.Initalize(Range * (1 + Player.PlayerScaleController.PlayerScaleRatio / 5), Player.PlayerFootTransform);
            }
            
            foreach (var target in selectedTargets)
            {
                // The hit point for each selected target is looked up again, by its key, in the
                // unfiltered range result.
                var targetPos = targetsAndPointInRange.FirstOrDefault(tp => tp.Key == target.Key).Value;
                if (target.Key is LivingEntity le)
                {
                    Helpers.LightningHelper.SummonLightning(Player, le, targetPos);
                }
            }
        }

        protected override void OnRpcRemove()
        {
            Player.OnClientDamageTaken -= OnClientDamageTaken;
            _damagedTraitHelper?.Dispose();
        }
    }
}
