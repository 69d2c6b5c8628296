/*
 * A pooled, networked floor plate that the server polls through Check. Each poll tests whether any
 * player-owned item lies within a radius of the plate, and the networked animator's IsPressed bool
 * is written only when that result changes. Animation events come back through
 * AnimationEventTriggers into OnPressed, OnSuccess and OnDead. These play effects and sound,
 * activate or deactivate the linked chain controller on the server, and in OnDead return the plate
 * to the network pool. Kill only fires the Success or Fail trigger. While a chain controller is
 * linked, Update keeps it at the plate's position, and on a host OnStartClient re-sends the link
 * to clients through an RPC.
 */
using DG.Tweening;
using Mirror;
using UnityEngine;
using UnityEngine.Events;

public class PressurePlate : NetworkBehaviour, IPoolable
{
    /// <summary>
    /// Vertical squash factor for the detection gizmo, taken from the floor tilt: the default 45
    /// degrees gives about 0.707, and 0 degrees gives 1, a full circle.
    /// </summary>
    public float YRatio => Mathf.Abs(Mathf.Cos(_floorAngle * Mathf.Deg2Rad));
    
    private static readonly int IsPressedHash = Animator.StringToHash("IsPressed");
    private static readonly int SuccessHash = Animator.StringToHash("Success");
    private static readonly int FailHash = Animator.StringToHash("Fail");

    [SerializeField] private float _detectedRadius = 0.3f;
    [SerializeField] private float _floorAngle = 45f;
    
    [SerializeField] private ParticleSystem _pressEffect;
    [SerializeField] private ParticleSystem _successEffect;
    [SerializeField] private Transform _plateTransform;
    /// <summary>
    /// Last detection result; Check compares against it so the animator is written only on a
    /// transition, and it is reset to false on spawn and on client start.
    /// </summary>
    private bool _prevDetected = false;

    private CustomNetworkAnimator _networkAnimator;
    private AnimationEventTriggers _animationEventTriggers;

    public WallBossChainController WallBossChainController;

    private void Awake()
    {
        _networkAnimator = GetComponentInChildren<CustomNetworkAnimator>();
        _animationEventTriggers = GetComponentInChildren<AnimationEventTriggers>();

        // Animation events on the child animator reach this plate only through these three
        // callbacks.
        _animationEventTriggers.Init(
            OnDead, OnPressed, OnSuccess);
    }

    private void OnPressed()
    {
        _pressEffect.Play();
    }

    public void SetWallBossChainController(WallBossChainController chainController)
    {
        WallBossChainController = chainController;
        // The link is made both ways: the chain controller is also told which transform is its
        // plate.
        chainController.SetPlate(transform);
    }

    protected virtual void OnSuccess()
    {
        _successEffect.Play();
        // Only the server activates the chain, while every peer still plays the effect and the
        // sound.
        if (NetworkServer.active)
        {
            WallBossChainController?.ActivateChain();
        }

        MonoSingleton<SoundManager>.Instance.PlaySound(new SoundData()
        {
            SoundEnum = SoundEnum.WallMan_HologramActive,
            Position = transform.position,
            Volume = 1f,
            MinDistance = 0.5f,
            MaxDistance = 30f
        });
    }

    private void OnDead()
    {
        if (NetworkServer.active)
        {
            WallBossChainController?.DeactivateChain(true);
        }

        // Release happens here, from the animation callback, not in Kill; OnDespawned then
        // unparents the chain.
        NetworkPoolManager.Release(this);
    }

    private void Update()
    {
        if (WallBossChainController == null)
        {
            return;
        }

        // Keeps the chain controller following the plate every frame, which matters when the plate
        // itself moves.
        WallBossChainController.transform.position = transform.position;
    }

    /// <summary>
    /// Server-only poll. For example, a false-to-true change sets IsPressed once, and repeated true
    /// results write nothing more.
    /// </summary>
    [Server]
    public bool Check()
    {
        bool isDetected = PlayerItemCheck();
        
        if (isDetected != _prevDetected)
        {
            ChangeDetected(isDetected);
        }

        _prevDetected = isDetected;
        return isDetected;
    }

    public override void OnStartClient()
    {
        base.OnStartClient();
        _prevDetected = false;
        // On a host, this resets the animator to unpressed and re-sends the chain link so clients
        // bind it too.
        if (NetworkServer.active)
        {
            ChangeDetected(_prevDetected);
            if (WallBossChainController != null)
            {
                RpcSetChain(WallBossChainController);
            }
        }
    }

    [ClientRpc]
    private void RpcSetChain(WallBossChainController wallBossChainController)
    {
        SetWallBossChainController(wallBossChainController);
    }

    private void ChangeDetected(bool detected)
    {
        _networkAnimator.SetBool(IsPressedHash, detected);
    }
    
    private bool PlayerItemCheck()
    {
        foreach (Item item in ItemManager.Items)
        {
            // Non-player items are skipped, and the first player item within _detectedRadius
            // (inclusive, 3D distance) ends the search with true.
            if (!item.isPlayerItem) continue;
            if (Vector3.Distance(item.transform.position, transform.position) <= _detectedRadius)
            {
                return true;
            }
        }

        return false;
    }
    
    private void OnDrawGizmosSelected()
    {
        if (_plateTransform == null) return;
        // The radius circle is drawn around the plate's up axis and flattened by YRatio.
        GizmosExtensions.DrawWireArc2(_plateTransform.position, _plateTransform.up, 360, _detectedRadius, 30, YRatio);
    }

    /// <summary>
    /// Kill only sets a trigger; any effects, chain changes and pool release follow from the
    /// animation callbacks registered in Awake.
    /// </summary>
    public virtual void Kill(bool success)
    {
        if (success)
        {
            _networkAnimator.SetTrigger(SuccessHash);
        }
        else
        {
            _networkAnimator.SetTrigger(FailHash);
        }
    }

    public virtual void OnSpawned()
    {
        _prevDetected = false;
    }

    public virtual void OnDespawned()
    {
        // Unparents the linked chain controller so it no longer sits in the pooled plate's
        // hierarchy.
        WallBossChainController?.transform.SetParent(null);
    }
}
