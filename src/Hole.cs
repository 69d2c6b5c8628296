/*
 * A pooled, networked hole that shows a rock once its RockCollector collects an item. A collect
 * calls a ClientRpc, so every client shows the rock and plays the put particle. IsUsing keeps the
 * collector's NotNow flag and the animator's IsBig bool in step. Close fires the close animation.
 * On the server, OnSpawned has already handed Release to the animation event trigger, so that
 * animation event returns the hole to NetworkPoolManager. ClearRock hides the rock everywhere and
 * resets the collected amount to zero.
 */
using ItemDetector;
using Mirror;
using UnityEngine;
using UnityEngine.Serialization;

public class Hole : NetworkBehaviour, IPoolable, IPoolSpawn, IPoolDespawn
{
    private static readonly int CloseHash = Animator.StringToHash("Close");
    private static readonly int IsBigHash = Animator.StringToHash("IsBig");

    private CustomNetworkAnimator _customNetworkAnimator;
    private AnimationEventTrigger _animationTrigger;
    private bool _isUsing = false;
    [SerializeField] private ParticleSystem _putParticle;
    [SerializeField] private GameObject _rockObject;

    private RockCollector _rockCollector;

    /// <summary>
    /// True while the collector reports an amount above zero. ClearRock is what sets it back to
    /// false.
    /// </summary>
    public bool IsThereSomethingInTheHole => _rockCollector.GetAmount() > 0;

    public bool IsUsing
    {
        get => _isUsing;
        // One assignment updates three things together: the local flag, the collector's NotNow and
        // the networked IsBig animator bool.
        set
        {
            _isUsing = value;
            _rockCollector.NotNow = value;
            _customNetworkAnimator.SetBool(IsBigHash, value);
        }
    }

    #region Unity Event Methods

    private void Awake()
    {
        _customNetworkAnimator = GetComponentInChildren<CustomNetworkAnimator>();
        _animationTrigger = _customNetworkAnimator.GetComponent<AnimationEventTrigger>();
        // The collector is looked up only if it is not already set. RegisterEvents below needs it,
        // so this lookup must come first.
        if (_rockCollector == null)
            _rockCollector = GetComponent<RockCollector>();
        RegisterEvents();
    }

    private void OnDestroy()
    {
        UnregisterEvents();
    }

    #endregion

    #region Public Methods

    public void Close()
    {
        // Closing does not release the hole itself. Release runs later, from the animation event
        // set up in OnSpawned.
        _customNetworkAnimator.SetTrigger(CloseHash);
    }

    private void Release()
    {
        NetworkPoolManager.Release(this);
    }

    #endregion

    #region Network Methods

    public override void OnStartClient()
    {
        base.OnStartClient();
        // Every client start begins a new collect session on the collector, with argument 1.
        _rockCollector.StartSession(1);
    }

    #endregion

    #region Event Handling

    private void RegisterEvents()
    {
        _rockCollector.OnItemCollect += OnItemCollect;
        _rockCollector.OnSessionEnded += OnSessionEnded;
    }

    private void OnSessionEnded(ItemCollectSession session)
    {
    }

    private void OnItemCollect(Item item)
    {
        // The collected item is ignored; any collect shows the rock.
        RpcRockInHole(true);
    }

    /// <summary>
    /// Mirror runs a ClientRpc on every client, and it has to be called from the server.
    /// </summary>
    [ClientRpc]
    private void RpcRockInHole(bool isRockInHole)
    {
        _rockObject.SetActive(isRockInHole);
        if (isRockInHole)
            _putParticle?.Play();
    }

    private void UnregisterEvents()
    {
        _rockCollector.OnItemCollect -= OnItemCollect;
        _rockCollector.OnSessionEnded -= OnSessionEnded;
    }

    #endregion

    public void OnSpawned()
    {
        // Only the server wires the release callback and hides the rock. Clients rely on the Rpc
        // for the rock's visibility.
        if (!NetworkServer.active) return;
        _animationTrigger.Init(Release);
        _rockObject.SetActive(false);
    }

    public void OnDespawned()
    {
    }

    public void ClearRock()
    {
        // The rock is hidden before the amount is zeroed; after both steps
        // IsThereSomethingInTheHole is false.
        RpcRockInHole(false);
        _rockCollector.SetAmount(0);
    }
}
