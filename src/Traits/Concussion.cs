/*
 * Punishes taking hits with confusion and rewards staying clear of them. OnCmdApply subscribes to
 * the owner's damage event and starts a per-frame loop. While the trait is permanent, the loop
 * adds elapsed seconds to the mission state. A qualifying hit adds a timed confuse effect on the
 * server and resets the count. For example, with an evolution target of 60, the owner must go 60
 * seconds without a qualifying hit.
 */
using System.Threading;
using Cysharp.Threading.Tasks;
using Mirror;

namespace Traits
{
    public class Concussion : DarkTrait<float>
    {
        private float Duration => Data.Params[0];
        private CancellationTokenSource _cts;

        protected override float InitialState => 0f;

        protected override bool MissionObjective(float state)
        {
            return state >= EvolutionData.Params[0];
        }

        protected override void GetNormalizedMissionProgress(float state)
        {
            MissionProgress.Value = state / EvolutionData.Params[0];
        }

        protected override void OnCmdApply()
        {
            base.OnCmdApply();
            Player.OnClientDamageTaken += OnTakeDamage;
            // The token is linked to destroyCancellationToken, so the loop also stops when the
            // object is destroyed, not only on remove.
            _cts = CancellationTokenSource.CreateLinkedTokenSource(destroyCancellationToken);
            RunAsync(_cts.Token).Forget();
        }

        private async UniTask RunAsync(CancellationToken token)
        {
            while (true)
            {
                if (token.IsCancellationRequested)
                {
                    break;
                }

                if (TraitType == TraitType.Permanent)
                {
                    MissionState += UnityEngine.Time.deltaTime;
                }

                await UniTask.Yield();
            }
        }

        private void OnTakeDamage(AttackEvent @event)
        {
            // Damage flagged as trait, poison, burn or execution is ignored. It neither confuses
            // the owner nor resets the timer.
            if (@event.damageType.HasAnyFlag(DamageType.Trait))
            {
                return;
            }
            
            if (@event.damageType.HasAnyFlag(DamageType.Poison))
            {
                return;
            }

            if (@event.damageType.HasAnyFlag(DamageType.Burn))
            {
                return;
            }

            if (@event.damageType.HasAnyFlag(DamageType.Execution))
            {
                return;
            }

            if (NetworkServer.active)
            {
                Player.LastingEffectHolder.Add(new LastingEffects.ConfuseEffect(Player, Duration));
            }

            this.TriggerActivateTrait(false);
            
            // The reset happens on every peer that receives the event, regardless of trait type.
            MissionState = 0f;
        }

        protected override void OnCmdRemove()
        {
            base.OnCmdRemove();
            Player.OnClientDamageTaken -= OnTakeDamage;
            _cts?.Cancel();
        }
    }
}
