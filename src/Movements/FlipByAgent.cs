/*
 * Keeps a networked object's facing in sync: the server decides IsWatchingLeft, writes it into
 * ScaleController.IsFlipped and pushes it to clients through RpcFlip, which clients apply locally.
 * Each frame FlipUpdate first applies the current facing, then, when moving and allowed to,
 * derives the next facing from velocity, so a turn shows one frame later. On client start facing
 * resets to left, and a host rebroadcasts it.
 */
using Mirror;
using UnityEngine;

namespace Movements {
[RequireComponent(typeof(RigidBodyMove))]
public class FlipByAgent : NetworkBehaviour, IWatching
{
    [SerializeField] private bool isInvert;
    [SerializeField] private Transform renderRoot;
    
    private RigidBodyMove _rigidBodyMove;
    private ScaleController _scaleController;
    private Movement _movement;
    
    public bool IsWatchingLeft { get; set; } = true;
    public int LockCounter { get; set; }

    /// <summary>
    /// Each true set adds one lock and each false set removes one, so two locks need two releases
    /// before facing can change again.
    /// </summary>
    public bool IsLockedDirection {
        get => LockCounter > 0;
        set {
            if (value) {
                LockCounter++;
                return;
            }
            LockCounter--;
        }
    }

    public void WatchAttackDirection(Vector2 direction)
    {
        if(!isServer)
            return;
        // An x of exactly 0 counts as facing right; while locked, the value is stored but Flip
        // skips applying it until unlocked.
        IsWatchingLeft = direction.x < 0;
        Flip();
    }
    
    public void SetIsWatchingLeft(bool isWatchingLeft)
    {
        if(!isServer)
            return;
        IsWatchingLeft = isWatchingLeft;
        Flip();
    }
    
    private void Awake()
    {
        if (renderRoot == null) {
            renderRoot = transform;
        }
        _rigidBodyMove = GetComponent<RigidBodyMove>();
        _scaleController = GetComponent<ScaleController>();
        _movement = GetComponent<Movement>();
    }
    
    public override void OnStartClient()
    {
        base.OnStartClient();
        IsWatchingLeft = true;
        UpdateFlip();
        
        if(NetworkServer.active)
            RpcFlip(IsWatchingLeft);
    }
    
    private void Update() {
        FlipUpdate();
    }
    
    private void FlipUpdate()
    {
        if(IsLockedDirection)
            return;
        
        Flip();
        
        if(_rigidBodyMove.velocity.sqrMagnitude < 0.1f)
            return;
        
        if(_movement != null && _movement.CanMove == false)
            return;
        
        if(NetworkServer.active)
            IsWatchingLeft = _rigidBodyMove.velocity.x < 0;
    }

    private void Flip()
    {
        if(!NetworkServer.active)
            return;
        
        if(IsLockedDirection)
            return;
        
        // isInvert swaps the mapping: watching left gives IsFlipped true with isInvert false and
        // false with isInvert true. Returning when already equal keeps an RPC from going out every
        // frame.
        if(_scaleController.IsFlipped == (IsWatchingLeft ^ isInvert))
            return;

        UpdateFlip();
        
        RpcFlip(IsWatchingLeft);
    }

    private void UpdateFlip()
    {
        _scaleController.IsFlipped = (IsWatchingLeft ^ isInvert);
    }

    [ClientRpc]
    private void RpcFlip(bool isWatchingLeft)
    {
        // The host already applied this value in Flip.
        if(isServer)
            return;
        IsWatchingLeft = isWatchingLeft;
        UpdateFlip();
    }

    private void OnDrawGizmosSelected()
    {
    }
}
}
