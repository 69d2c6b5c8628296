/*
 * Runs a timed eat effect keyed by the item's data id. Eating sends a server command that relays
 * to every client, where a first eat records the id in the player's eaten-item dictionary and
 * starts a Duration-second timer. A repeat eat while the stored entry holds an object restarts
 * that object's timer and fires the repeat hook instead. When the timer runs out, the entry is
 * removed and OnRemove runs.
 */
using System;
using Cysharp.Threading.Tasks;
using Helpers;
using Mirror;
using UnityEngine;

public class OnEatItem : OnEatItemEvent
{
    protected Player Player;
    [SerializeField] 
    protected float Duration = 20f;
    private bool _isActive = true;
    /// <summary>
    /// Only the latest timer is kept, because each restart cancels the previous one first.
    /// </summary>
    private CancellationSource _cancellationSource;
    
    protected override void OnEatEvent(ItemEventArgs itemEventArgs)
    {
        // A holder whose entity is not a Player sends null.
        CmdOnEat(Item.Holder.CurrentEntity as Player);
    }

    [Command(requiresAuthority = false)]
    private void CmdOnEat(Player player)
    {
        RpcOnEat(player);
    }

    
    [ClientRpc]
    private void RpcOnEat(Player player)
    {
        var eattenItem = player.PlayerController.PlayerEat.EattenItem;
        Player = player;
        
        
        if (!eattenItem.ContainsKey(Item.Data.Id))
        {
            OnEatEvent();
            AddEattenItem(Player);
            _cancellationSource?.Cancel();
            _cancellationSource = new CancellationSource(this);
            StartStopTimer(_cancellationSource).Forget();
            return;
        }
        
        // The default GetEattenItem stores null, so repeat eats end here unless a subclass returns
        // an object.
        if(eattenItem[Item.Data.Id] == null) 
            return;
        eattenItem[Item.Data.Id].GetComponent<OnEatItem>().ResetStopTimer();
        OnEatTwiceEvent();
        
    }
    
    
    protected virtual void OnEatEvent()
    {
        
    }
    
    protected virtual void OnEatTwiceEvent()
    {
    }
    protected virtual void AddEattenItem(Player player)
    {
        player.PlayerController.PlayerEat.EattenItem.Add(Item.Data.Id, GetEattenItem());
    }

    protected virtual GameObject GetEattenItem()
    {
        return null;
    }

    private async UniTask StartStopTimer(CancellationSource cancellationTokenSource = null)
    {
        cancellationTokenSource ??= new CancellationSource(this);
        
        
        
        try
        {
            await UniTask.Delay(TimeSpan.FromSeconds(Duration), cancellationToken: cancellationTokenSource.Token, cancelImmediately: true);
        }
        catch (OperationCanceledException)
        {
            // Cancellation while the component still exists just ends the wait; if the component
            // was destroyed, the cleanup below still runs.
            if (this != null) return;
        }
        _isActive = false;

        if (Player.PlayerController.PlayerEat.EattenItem.Remove(Item.Data.Id))
            OnRemove();
    }

    protected virtual void OnRemove()
    {
    }

    public void ResetStopTimer()
    {
        _cancellationSource?.Cancel();
        _cancellationSource = new CancellationSource(this);
        StartStopTimer(_cancellationSource).Forget();
    }
    protected virtual bool ShouldStop()
    {
        return Player == null
               || Player.IsDead
               || !_isActive;
    }
    

    
}
