/*
 * Shrinks the owner until they have eaten a set number of items, growing back by equal steps with
 * each item eaten. While the trait is active, it disables any permanent Trait_TurningPoint and
 * restores it on remove. The server keeps one ShrinkedEffect and replaces it after each meal with
 * a scale recomputed from the mission state. When the target is reached, the effect is removed and
 * not replaced.
 */
using CyvaVan.Util;
using Mirror;
using UnityEngine;
using ZLinq;

namespace Traits
{
    public class CurseOfEven : DarkTrait<int>
    {
        private float ShrinkFactor => Data.Params[0];
        private float _shrinkAmount = 0;
        private LastingEffects.LastingEffect _lastingEffect;

        private readonly LazyAddressable<GameObject> _growEffect =
            new LazyAddressable<GameObject>("GrowEffect");

        protected override int InitialState => 0;

        protected override bool MissionObjective(int state)
        {
            return state >= EvolutionData.Params[0];
        }

        protected override void GetNormalizedMissionProgress(int state)
        {
            MissionProgress.Value = state / EvolutionData.Params[0];
        }

        protected override void OnRpcApply()
        {
            base.OnRpcApply();

            if (!Player)
            {
                return;
            }

            // A completed mission skips the whole setup, so no shrink, eat hook or Turning Point
            // lock is applied.
            if (MissionProgress.Value >= 1f)
            {
                return;
            }

            // The step per meal is negative when ShrinkFactor is below 1. For example, with
            // ShrinkFactor 0.5 and a target of 5, the step is (0.5 - 1) / 5 = -0.1, so each meal
            // adds 0.1 to the scale.
            _shrinkAmount = (ShrinkFactor - 1f) / EvolutionData.Params[0];

            Player.ItemHolder.OnEatEvent += OnEat;
            
            var turningPoint = Player.TraitHolder.PermanentTraits.FirstOrDefault(
                x => x.Data.Id == "Trait_TurningPoint");
            
            if(turningPoint != null)
                turningPoint.IsDisabled.Active(this);
            
            if (!NetworkServer.active)
            {
                return;
            }

            // The scale is built from the current mission state, so a reapply resumes where it
            // left off. After 2 meals in the example above, the scale is 0.5 + 0.2 = 0.7.
            _lastingEffect = new LastingEffects.ShrinkedEffect(Player, float.PositiveInfinity,
                ShrinkFactor - _shrinkAmount * MissionState);

            this.TriggerActivateTraitServer(true);
            Player.LastingEffectHolder.Add(_lastingEffect);
        }

        protected override void OnRpcRemove()
        {
            base.OnRpcRemove();
            
            if (!Player)
            {
                return;
            }

            Player.ItemHolder.OnEatEvent -= OnEat;
            
            var turningPoint = Player.TraitHolder.PermanentTraits.FirstOrDefault(
                x => x.Data.Id == "Trait_TurningPoint");
            
            if(turningPoint != null)
                turningPoint.IsDisabled.DeActive(this);
            
            if (!NetworkServer.active)
            {
                return;
            }
            
            this.TriggerDeactivateTraitServer();

            if (_lastingEffect != null)
            {
                Player.LastingEffectHolder.Remove(_lastingEffect);
            }
        }

        private void OnEat(object sender, ItemEventArgs e)
        {
            if (!NetworkServer.active)
            {
                return;
            }

            if (!Player)
            {
                return;
            }

            // The old effect is removed first, so shrink effects do not stack.
            MissionState++;

            if (_lastingEffect != null)
            {
                Player.LastingEffectHolder.Remove(_lastingEffect);
            }

            // On the meal that reaches the target, the effect is removed and not replaced. In the
            // example, that is meal 5, where the scale would have reached 1.0.
            if (MissionState >= EvolutionData.Params[0])
            {
                return;
            }
            
            
            // Position is captured on the server and sent to every client, so the grow effect
            // plays at the same spot everywhere.
            RpcCreateEatEffect(Player.Center.position);

            _lastingEffect = new LastingEffects.ShrinkedEffect(Player, float.PositiveInfinity,
                ShrinkFactor - _shrinkAmount * MissionState);
            Player.LastingEffectHolder.Add(_lastingEffect);
        }

        [ClientRpc]
        private void RpcCreateEatEffect(Vector3 position)
        {
            NetworkSingleton<EffectManager>.Instance.CreateEffect(_growEffect.Value, position, Quaternion.identity);
        }
    }
}
