/*
 * A dark trait that makes the owner vulnerable while another player of its team stands close, and
 * counts time spent free of vulnerability as mission progress. On the server, a half-second loop
 * checks for such teammates and adds or removes one Vulnerable effect instance, with a flag
 * keeping add and remove paired. A per-frame update, which acts only on the server, resets the
 * mission state while any Vulnerable effect is present and otherwise adds elapsed time, both only
 * when the trait is permanent.
 */
using Cysharp.Threading.Tasks;
using Cysharp.Threading.Tasks.Linq;
using Data;
using LastingEffects;
using Mirror;
using R3;
using System.Threading;
using ZLinq;
using UnityEngine;

namespace Traits
{
    public class Shyness : DarkTrait<float>
    {
        /// <summary>
        /// Linked to TraitCancellationToken, so cancelling either one stops RunAsync.
        /// </summary>
        private CancellationTokenSource _cts;
        /// <summary>
        /// Created once on the server and reused for every add and remove, so Remove targets the
        /// same instance that was added.
        /// </summary>
        private LastingEffect _lastingEffect;
        private bool _isDebuffApplied = false;

        private float Level => Data.Params[0];

        protected override float InitialState => 0f;
        /// <summary>
        /// The mission is met once accumulated seconds reach EvolutionData.Params[0]; with 30
        /// needed and 12 spent, progress is 0.4.
        /// </summary>
        protected override bool MissionObjective(float state) => state >= EvolutionData.Params[0];
        protected override void GetNormalizedMissionProgress(float state) => MissionProgress.Value = state / EvolutionData.Params[0];

        protected override void OnRpcApply()
        {
            base.OnRpcApply();

            _cts = CancellationTokenSource.CreateLinkedTokenSource(TraitCancellationToken);
            var token = _cts.Token;

            if (NetworkServer.active)
            {
                _lastingEffect = new VulnerableEffect(Player, float.PositiveInfinity, Level);
            }

            // The update helper is bound to the trait token, so OnUpdate stops when the trait is
            // cancelled.
            Helpers.UpdateEventHelper.Create(OnUpdate, PlayerLoopTiming.Update, TraitCancellationToken);

            if (NetworkServer.active)
            {
                RunAsync(token).Forget();
            }
        }

        private void OnUpdate()
        {
            if (NetworkServer.active == false) return;
            
            // Any VulnerableEffect resets the count, whatever added it.
            if (Player.LastingEffectHolder.HasEffect<VulnerableEffect>())
            {
                if (TraitType == TraitType.Permanent)
                {
                    MissionState = InitialState;
                }
            }
            else
            {
                if (TraitType == TraitType.Permanent)
                {
                    MissionState += Time.deltaTime;
                }
            }
        }
        private async UniTask RunAsync(CancellationToken token)
        {
            await foreach (var _ in UniTaskAsyncEnumerable.Interval(System.TimeSpan.FromSeconds(0.5)).WithCancellation(token))
            {
                // Looks for other players of the same team within 2 times the owner's scale ratio;
                // a ratio of 1.5 gives 3 units.
                if (MonoSingleton<EntityManager>.Instance.GetEntitiesByTeam(Player.Team)
                    .AsValueEnumerable().Where(x => x != Player)
                    .Where(entity => entity is Player)
                    .Any(x => Vector3.Distance(
                        ((Component)x).transform.position,
                        Player.transform.position) < 2f * Player.PlayerScaleController.PlayerScaleRatio))
                {
                    ApplyDebuff();
                }
                else
                {
                    RemoveDebuff();
                }
            }
        }
        private void ApplyDebuff()
        {
            // The flag makes repeated calls from the 0.5 second loop add the effect only once.
            if (_isDebuffApplied) return;
            _isDebuffApplied = true;

            Player.LastingEffectHolder.Add(_lastingEffect);

            this.TriggerActivateTraitServer(true);
        }
        private void RemoveDebuff()
        {
            if (!_isDebuffApplied) return;
            _isDebuffApplied = false;

            this.TriggerDeactivateTraitServer();

            Player.LastingEffectHolder.Remove(_lastingEffect);
        }

        protected override void OnRpcRemove()
        {
            base.OnRpcRemove();

            // Clients stop here; the cancellation source and the debuff exist only on the server.
            if (NetworkServer.active == false) return;
            
            _cts?.Cancel();
            RemoveDebuff();
        }
    }
}
