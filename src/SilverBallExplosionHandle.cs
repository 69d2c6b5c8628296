/*
 * Detonates a bomb on the server using an item and attacker stored by Initialize, which must run
 * before Explosion. After Explosion is triggered, the task loops once per fixed update until the
 * item is grounded, and it explodes early in any frame where the item is held.
 */
using Cysharp.Threading.Tasks;
using Mirror;
using UnityEngine;

public class SilverBallExplosionHandle : ExplosionHandle
{
    /// <summary>
    /// The trigger name is hashed once and shared by all instances.
    /// </summary>
    public static readonly int Ignite = Animator.StringToHash("Ignite");

    private Item _item;
    private Entity _attacker;

    [SerializeField] private CustomNetworkAnimator _animator;

    public void Initialize(Item item, Entity attacker)
    {
        _item = item;
        _attacker = attacker;
    }

    public void IgniteBomb()
    {
        _animator.SetTrigger(Ignite);
    }

    public void Explosion()
    {
        // Clients ignore the call; only the server runs the explosion task.
        if (!NetworkServer.active)
            return;
        ExplosionTask();
    }

    private async void ExplosionTask()
    {
        if (_item == null || _attacker == null)
        {
            Debug.LogError("SilverBallExplosionHandle ExplosionTask : Item or Attacker is null");
            return;
        }

        while (!_item.IsGrounded)
        {
            if (_item.IsHeld)
                CmdExplosion(_item, _attacker);
            // The wait is tied to this object's destroy token, so destroying the bomb stops the
            // loop.
            await UniTask.Yield(PlayerLoopTiming.FixedUpdate, this.GetCancellationTokenOnDestroy());
        }
        
        CmdExplosion(_item, _attacker);
    }
}
