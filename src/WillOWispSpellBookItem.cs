/*
 * On eat, takes a pooled rotating flame at the holder's center, tilted 45 degrees about X. It
 * initializes the flame with the player and raises it for the duration, then returns it to the
 * pool after that many seconds.
 */
using Cysharp.Threading.Tasks;
using CyvaVan.Util;
using Traits;
using UnityEngine;

public class WillOWispSpellBookItem : OnEatItemEvent
{
    private readonly LazyResource<RotatingAroundFlame> _fireAroundBrain = new("Network/Traits/FireAroundBrain");
    private RotatingAroundFlame _fireAroundBrainInstance;
    [SerializeField]
    private float _duration = 8;
    
    protected override void OnEatEvent(ItemEventArgs itemEventArgs)
    {
        var player = Item.Holder.CurrentEntity as Player;
        var fab = NetworkPoolManager.Get<RotatingAroundFlame>(_fireAroundBrain.Value, player.CenterPos,
            Quaternion.Euler(45, 0, 0), null);
        fab.RpcInitialize(player);
        _fireAroundBrainInstance = fab;
        _fireAroundBrainInstance.RpcIncreaseFlame(_duration);
        ReleaseAfterDelay(_duration).Forget();
    }
    
    private async UniTask ReleaseAfterDelay(float duration)
    {
        // Seconds become milliseconds and are truncated, so 8 gives 8000.
        await UniTask.Delay((int)(duration * 1000));
        NetworkPoolManager.Release(_fireAroundBrainInstance);
        _fireAroundBrainInstance = null;
    }
    
}
