/*
 * Sticky bomb that sticks to the entity hit by a player's throw and counts down _time seconds.
 * While counting, a per-frame callback drains _timer and raises the animator speed from 1 toward
 * 2, and animation triggers play a beep whose pitch rises the same way. When the delay ends, or on
 * the server when the target dies first, the bomb detaches, drops near the target and explodes,
 * then becomes interactable again. Pool spawn and despawn cancel any running countdown and reset
 * the animator and timer.
 */
using System;
using System.Threading;
using Cysharp.Threading.Tasks;
using Data.Items;
using Helpers;
using CyvaVan.Data;
using Mirror;
using Traits;
using UnityEngine;

public class StickyBombItem : ItemEventBehaviour, IWithData<Explosive>, IPoolable
{
    private static readonly int ActivateHash = Animator.StringToHash("Activate");
    [SerializeField] private float _time = 5f;

    public Explosive Data { get; set; }

    private bool _isAttached;
    private bool _isTimerStarted;
    /// <summary>
    /// Replaced with a token linked to destroyCancellationToken on each countdown; that token ends
    /// the delay and is also handed to the per-frame callback.
    /// </summary>
    private CancellationTokenSource _removeCancelToken = new();
    private ExplosionHandle _explosionHandle;
    private LivingEntity _entity;
    private Player _attacher;
    private CustomNetworkAnimator _networkAnimator;
    private Animator _animator;
    private ItemAnimationTrigger _itemAnimationTrigger;
    private SoundObject _soundObject;
     private float _timer;

     protected override void Awake()
    {
        base.Awake();

        _explosionHandle = GetComponent<ExplosionHandle>();
        _animator = GetComponentInChildren<Animator>();
        _networkAnimator = _animator.GetComponent<CustomNetworkAnimator>();
        _itemAnimationTrigger=_animator.GetComponent<ItemAnimationTrigger>();
        _timer = _time;
    }

    protected override void OnThrowHitted(object sender, ThrowItemHitEntityEventArgs e)
    {
        base.OnThrowHitted(sender, e);

        Player player = e.Attacker as Player;

        // Throws by non-player attackers don't stick.
        if (player != null)
        {
            PlayAttachSound();
            
            AttachmentManager.Instance.CmdAttachment(player.ItemHolder, e.Target, e.Item);

            _isAttached = true;
            _entity = e.Target;
            _attacher = player;

            // Listening for the target's death lets the bomb go off before the timer ends.
            _entity.OnClientDeadEvent += OnClientDeadEvent;

            StartTimer().Forget();
        }
    }

    private async UniTask StartTimer()
    {
        // A countdown already running is not restarted or extended.
        if (_isTimerStarted)
        {
            return;
        }

        // Any earlier token is cancelled before it is replaced.
        _removeCancelToken?.Cancel();
        _removeCancelToken = CancellationTokenSource.CreateLinkedTokenSource(destroyCancellationToken);

        Item.IsInteractable = false;
        Item.IgnorePush = true;
        _isTimerStarted = true;
        
        _networkAnimator.SetTrigger(ActivateHash);
        
        _timer = _time;
        UpdateEventHelper.Create(()=>
            {
                _timer -= Time.deltaTime;
                // Speed is 2 minus _timer/_time: 1 at the start, 1.5 halfway with _time 5 and
                // _timer 2.5, nearing 2 at the end.
                _animator.speed = (1 - _timer / _time) + 1f;
            },
            PlayerLoopTiming.Update, _removeCancelToken.Token);
        
        // Cancelling during this await ends the task, so neither Detach nor Explode runs from
        // here.
        await UniTask.Delay(TimeSpan.FromSeconds(_time), false, PlayerLoopTiming.Update,
            _removeCancelToken.Token);
        
        Detach();
        Explode();
    }
    
    
    private void OnClientDeadEvent(AttackEvent attackEvent)
    {
        // Only the server handles an early death; cancelling the countdown first stops the delay
        // from exploding a second time.
        if (NetworkServer.active)
        {
            _removeCancelToken?.Cancel();
            Detach();
            Explode();
        }
    }

    private void Detach()
    {
        // A second call after detaching does nothing.
        if (!_isAttached)
        {
            return;
        }

        _entity.OnClientDeadEvent -= OnClientDeadEvent;
        
        AttachmentManager.Instance.CmdDetach(_attacher.ItemHolder, _entity, Item, false);

        // Drops the bomb at the target's center, offset by a random point inside a circle of
        // radius 1.2.
        if(_entity != null)
            ItemManager.Instance.RpcDrop(Item, _entity.CenterPos, UnityEngine.Random.insideUnitCircle * 1.2f);

        _isAttached = false;
    }

    private void Explode()
    {
       
        _explosionHandle.CmdExplosion(Item);

        // Clearing the flag lets a later hit start a new countdown.
        _isTimerStarted = false;

        Item.IsInteractable = true;
        Item.IgnorePush = false;
    }

    private void PlayBeepSound()
    {
        // Kept so OnDespawned can stop the most recent beep.
        _soundObject = MonoSingleton<SoundManager>.Instance.PlaySound(new SoundData()
        {
            SoundEnum = SoundEnum.BeepSound,
            Position = Item.itemSpriteTransform.position,
            Volume = 0.5f,
            MinDistance = 0.2f,
            FollowTarget = Item.itemSpriteTransform,
            IsFollowTarget = true,
            IsRandomPitch= false,
            MaxDistance= 8f,
            Pitch=(1-_timer/_time)+0.5f
        });
    }

    private void PlayAttachSound()
    {
        MonoSingleton<SoundManager>.Instance.PlaySound(new SoundData()
        {
            SoundEnum = SoundEnum.SwitchSound,
            Position = Item.itemSpriteTransform.position,
            Volume = 0.5f,
            FollowTarget = Item.itemSpriteTransform,
            IsFollowTarget = true,
            MaxDistance = 8f,
            IsRandomPitch= false
        });
    }
    
    public virtual void OnSpawned()
    {
        _removeCancelToken?.Cancel();
        
        // Hands PlayBeepSound to the animation trigger component, so beeps follow the animation,
        // which speeds up as the timer drains.
        _itemAnimationTrigger.Init(PlayBeepSound);
        _animator.speed = 1f;
        _timer = _time;
    }

    public virtual void OnDespawned()
    {
        _isTimerStarted = false;
        // Rebind resets the animator's state, so a reused bomb starts from its default animation.
        _animator.Rebind();
        _animator.speed = 1f;
        _soundObject?.StopSound(true,0.5f);
        _removeCancelToken?.Cancel();
    }
}
