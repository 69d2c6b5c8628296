/*
 * Narrows the owner to three quarters width and then checks each frame whether another living
 * player who can be knocked back stands close; if so, the owner's own item is thrown away from
 * that player. OnCmdApply starts the polling loop and applies the scale. OnRpcRemove cancels the
 * loop through the shared token source and, on the server, undoes the scale. Each push counts one
 * step toward the evolution mission, but only while the trait is permanent.
 */
using System.Threading;
using Cysharp.Threading.Tasks;
using Mirror;
using UnityEngine;

namespace Traits
{
    public class Chopstick : DarkTrait<int>
    {
        private CancellationTokenSource _cancellationTokenSource;
        /// <summary>
        /// How far the owner is thrown: the throw target is the owner's position plus this many
        /// units along the push direction.
        /// </summary>
        private float Power => Data.Params[0];

        protected override int InitialState => 0;

        protected override bool MissionObjective(int state)
        {
            return state >= EvolutionData.Params[0];
        }

        protected override void GetNormalizedMissionProgress(int state)
        {
            MissionProgress.Value = state / EvolutionData.Params[0];
        }

        protected override void OnCmdApply()
        {
            base.OnCmdApply();
            Check().Forget();
            Player.PlayerScaleController.ChangeScale(new Vector3(0.75f, 1f, 1f), this);
        }

        protected override void OnRpcRemove()
        {
            base.OnRpcRemove();
            if (NetworkServer.active)
            {
                Player.PlayerScaleController.UndoScaleSource(this);
            }
            _cancellationTokenSource?.Cancel();
            _cancellationTokenSource = null;
        }

        /// <summary>
        /// Any earlier loop is cancelled first, so a second apply does not leave two loops
        /// scanning. The yield takes the token, so cancelling ends the loop at its next wait.
        /// </summary>
        private async UniTask Check()
        {
            _cancellationTokenSource?.Cancel();
            _cancellationTokenSource?.Dispose();



            _cancellationTokenSource = new CancellationTokenSource();
            
            while (!_cancellationTokenSource.Token.IsCancellationRequested)
            {
                await UniTask.Yield(PlayerLoopTiming.Update, _cancellationTokenSource.Token);

                // A dead owner skips the scan but keeps the loop running, so checks resume once
                // IsDead is false again.
                if (Player?.IsDead ?? false)
                {
                    continue;
                }

                foreach (var obj in PlayerManager.Players)
                {
                    if(obj.Player.IsDead)
                        continue;
                    
                    if (obj.Player == Player)
                    {
                        continue;
                    }

                    if (!obj.Player.State.IsCanKnockBack)
                    {
                        continue;
                    }

                    // The contact radius follows the owner's current width. With CurrentScale.x at
                    // 0.75, the radius is 0.5625 units. Abs keeps the radius positive when x is
                    // negative.
                    if (Vector3.Distance(obj.transform.position, Player.transform.position) <
                        0.75f * Mathf.Abs(Player.ScaleController.CurrentScale.x))
                    {
                        CheckCollision(obj.Player);
                    }
                }
            }
        }

        private void CheckCollision(LivingEntity otherPlayer)
        {
            if (!otherPlayer.IsGroundedEntity)
            {
                return;
            }
            
            if (otherPlayer.IsDead)
            {
                return;
            }

            // No push happens while either side's item is airborne or held.
            if (otherPlayer is Player {Item.IsGrounded: false} or Player {Item.IsHeld: true})
            {
                return;
            }
            
            if (Player == null || Player.Item.IsGrounded == false || Player.Item.IsHeld)
            {
                return;
            }
            
            // The direction points from the other player to the owner, so the owner moves away
            // from them. Identical positions normalize to zero, which is why the upward fallback
            // exists.
            var direction = (Player.transform.position - otherPlayer.transform.position).normalized;

            if (direction == Vector3.zero)
            {
                direction = Vector3.up;
            }

            Player.Item.ThrowToPoint(Player.transform.position + direction * Power, 0.5f, 6f, false, 0);
            // Only the local owner's instance raises the activation signal, so it fires once per
            // push rather than once per peer.
            if (Player == PlayerManager.Local?.Player)
            {
                this.TriggerActivateTrait(false);
            }

            if (TraitType != TraitType.Permanent)
            {
                return;
            }
            MissionState++;
        }
    }
}
