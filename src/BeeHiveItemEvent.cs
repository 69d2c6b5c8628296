/*
 * While the hive is held, a looping task spawns a bee friend for the holding player every three
 * seconds at the item's sprite position. Holding starts the loop with a token linked to the
 * component's destruction token, and releasing cancels it, so the loop also ends when the object
 * is destroyed.
 */
using System.Threading;
using Cysharp.Threading.Tasks;
using Helpers;

public class BeeHiveItemEvent : ItemEventBehaviour
{
    private Player _player;
    private CancellationTokenSource _cancellationTokenSource;

    protected override void OnHold(object sender, ItemEventArgs e)
    {
        base.OnHold(sender, e);
        
        _player = e.ItemHolder.CurrentEntity as Player;
        
        // A new linked source is made on every hold, so each hold gets its own loop.
        _cancellationTokenSource = CancellationTokenSource.CreateLinkedTokenSource(destroyCancellationToken);
        SpawnBees(_cancellationTokenSource.Token).Forget();
    }

    protected override void OnUnHold(object sender, ItemEventArgs e)
    {
        base.OnUnHold(sender, e);
        
        _cancellationTokenSource?.Cancel();
    }

    private async UniTask SpawnBees(CancellationToken cancellationToken)
    {
        while (!cancellationToken.IsCancellationRequested)
        {
            // Cancelling during this delay ends the task before the spawn line, so no bee appears
            // after release.
            await UniTask.Delay(3000, false, PlayerLoopTiming.Update, cancellationToken);
            
            FriendHelper.SpawnFriend(_player, "Entity_BeeFriend_139", Item.itemSpriteTransform.position);
        }
    }

}
