/*
 * Drops the held item at random intervals and, as a dark trait, counts time spent standing still
 * as mission progress. OnRpcApply starts a per-frame loop bound to a linked token, so removing the
 * trait or tearing it down stops the loop. Each frame the loop advances a drop timer and, on the
 * server for permanent traits, updates MissionState. The mission completes once stillness reaches
 * EvolutionData.Params[0] seconds.
 */
using Cysharp.Threading.Tasks;
using Mirror;
using System.Threading;
using Traits;
using UnityEngine;

namespace Traits
{
public class ADHD : DarkTrait<float>
{
    private CancellationTokenSource _cts;
    private float _timer;
    
    /// <summary>
    /// Redrawn from the MinTime to MaxTime range on each apply and after each expiry.
    /// </summary>
    private float _time = 10f;
    private float MinTime => Data.Params[0];
    private float MaxTime => Data.Params[1];
    
    protected override float InitialState => 0f;

    protected override bool MissionObjective(float state)
    {
        return state >= EvolutionData.Params[0];
    }

    protected override void GetNormalizedMissionProgress(float state)
    {
        MissionProgress.Value = state / EvolutionData.Params[0];
    }

    protected override void OnRpcApply()
    {
        base.OnRpcApply();
        // Cancels any loop left from an earlier apply so two loops never drop items at once.
        _cts?.Cancel();
        _cts?.Dispose();
        _cts = CancellationTokenSource.CreateLinkedTokenSource(TraitCancellationToken);
        
        _timer = 0;
        _time = UnityEngine.Random.Range(MinTime, MaxTime);

        RunAsync(_cts.Token).Forget();
    }

    private async UniTask RunAsync(CancellationToken token)
    {
        if (Player == null) return;
        
        while (!token.IsCancellationRequested)
        {
            if (TraitType == TraitType.Permanent && NetworkServer.active)
            {
                UpdatePlayerPosition();
            }

            _timer += Time.deltaTime;
            // With MinTime 5 and MaxTime 10, a drop chance comes every 5 to 10 seconds. The timer
            // resets even when nothing is held, so an empty hand just skips that chance.
            if (_timer >= _time)
            {
                _timer = 0;

                if (Player.ItemHolder.HoldingItem != null && NetworkServer.active)
                {
                    Player.ItemHolder.HoldingItem.Drop();
                    this.TriggerActivateTraitServer();
                }

                _time = UnityEngine.Random.Range(MinTime, MaxTime);
            }

            await UniTask.Yield();
        }
    }
    
    private Vector2 _lastPos;

    private void UpdatePlayerPosition()
    {
        if (Player == null)
        {
            return;
        }
        
        // Moving more than about 0.32 units (0.1 squared) from the last anchor while Player.Item
        // is not held resets the stillness count and moves the anchor. Otherwise the frame's time
        // is added to the count.
        if (Vector2.SqrMagnitude(_lastPos - (Vector2)Player.transform.position) > 0.1f &&
            !Player.Item.IsHeld)
        {
            MissionState = 0;
            _lastPos = Player.transform.position;
            return;
        }

        MissionState += Time.deltaTime;
    }
    

    protected override void OnDisabled()
    {
        base.OnDisabled();
        _timer = 0;
    }

    protected override void OnRpcRemove()
    {
        base.OnRpcRemove();
        _cts?.Cancel();
    }
}
}
