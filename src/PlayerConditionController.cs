/*
 * Tracks a player's current conditions as a set of bit flags and answers whether each action is
 * allowed right now. Flags are added with bitwise OR and removed with AND-NOT through the
 * PlayerState setter, which raises OnPlayerStateChanged on every assignment. Awake hooks the
 * player's initialization event, so every initialization clears the set to None. When an instance
 * starts on a client, it asks the server for the server's flags, and the server sends them back to
 * that client alone. The Can and Is properties then combine these flags with checks on the Player,
 * its lasting effects, grounding, network ownership and the IsBlockMove state.
 */
using System;
using LastingEffects;
using Mirror;
using Scripts.Util.State;
using UnityEngine;

public class PlayerConditionController : NetworkBehaviour
{
    /// <summary>
    /// Serialized so it can be set in the inspector, but such a direct change skips the setter and
    /// raises no event.
    /// </summary>
    [SerializeField] private PlayerState _playerState;
    public PlayerState PlayerState
    {
        get => _playerState;
        // Only this class assigns the set. The event fires on each assignment even when the value
        // is unchanged, for example when adding a flag that is already present.
        private set
        {
            _playerState = value;
            OnPlayerStateChanged?.Invoke(_playerState);
        }
    }

    private Player _player;
    public Player Player => _player;

    public event Action<PlayerState> OnPlayerStateChanged;
    
    public bool HasState(PlayerState playerState) => PlayerState.HasFlagNonAlloc(playerState);
    private void Awake()
    {
        _player = GetComponent<Player>();
        // Needs a Player component on the same object; without one, GetComponent returns null and
        // this line throws.
        _player.OnPlayerInitialized += OnInitialize;
    }

    private void OnInitialize(Player player, bool isRevive)
    {
        // The isRevive argument is ignored, so a first spawn and a revive both clear every flag,
        // including AI.
        PlayerState = PlayerState.None;
    }
    
    public void AddStateCondition(PlayerState playerState)
    {
        // Example: with Eat set (16), adding Stun (2048) gives 16 | 2048 = 2064. Several flags can
        // be passed at once as a combined value.
        PlayerState |= playerState;
    }

    public void RemoveStateCondition(PlayerState playerState)
    {
        // Example: 2064 & ~16 = 2048, which clears Eat and keeps Stun. Removing a flag that is not
        // set leaves the value unchanged but still fires the event.
        PlayerState &= ~playerState;
    }

    /// <summary>
    /// With requiresAuthority off, any client can call this, including clients that do not own the
    /// object. Mirror fills sender with the calling connection.
    /// </summary>
    [Command(requiresAuthority = false)]
    void CmdSyncState(NetworkConnectionToClient sender = null)
    {
        // Runs on the server and replies only to the caller with the server's current flags.
        TargetSyncState(sender, PlayerState);
    }

    public override void OnStartClient()
    {
        base.OnStartClient();
        // Runs on each client as the object spawns there, so a client that joins late starts with
        // the flags that were already set.
        CmdSyncState();
    }

    [TargetRpc]
    private void TargetSyncState(NetworkConnectionToClient target, PlayerState state)
    {
        // Replaces the whole local set rather than merging it, and fires the change event.
        PlayerState = state;
    }
    
    /// <summary>
    /// Only the Ending flag blocks damage; every other condition still allows it.
    /// </summary>
    public bool CanTakeDamage
    {
        get
        {
            if (HasState(PlayerState.Ending)) return false;
            return true;
        }
    }
    /// <summary>
    /// Checks run in order and return false at the first blocking condition. The final ownership
    /// check makes this false on every copy of the player that this client does not own.
    /// </summary>
    public bool CanAttack
    {
        get
        {
            if (HasState(PlayerState.Eat)) return false;
            if (HasState(PlayerState.Attack)) return false;
            if (HasState(PlayerState.Reload)) return false;
            if (HasState(PlayerState.Smash)) return false;
            if (HasState(PlayerState.HoldingItem)) return false;
            if (HasState(PlayerState.Throw)) return false;
            if (HasState(PlayerState.Stun)) return false;
            if (HasState(PlayerState.Production)) return false;
            if (HasState(PlayerState.Ending)) return false;
            if (HasState(PlayerState.ProtectTheKing)) return false;
            if (HasState(PlayerState.Frozen)) return false;
            if (HasState(PlayerState.SnakeChained)) return false;
            if (_player.LastingEffectHolder.HasEffect<MindControlEffect>()) return false;
            if (_player.IsDead) return false;
            if (!isOwned) return false;
            return true;
        }
    }

    /// <summary>
    /// Uses the same checks as CanAttack minus Smash, HoldingItem and Throw, so a smash can begin
    /// while an item is held or during a smash.
    /// </summary>
    public bool CanSmash
    {
        get
        {
            if (HasState(PlayerState.Eat)) return false;
            if (HasState(PlayerState.Attack)) return false;
            if (HasState(PlayerState.Reload)) return false;
            if (HasState(PlayerState.Stun)) return false;
            if (HasState(PlayerState.Production)) return false;
            if (HasState(PlayerState.Ending)) return false;
            if (HasState(PlayerState.ProtectTheKing)) return false;
            if (HasState(PlayerState.Frozen)) return false;
            if (HasState(PlayerState.SnakeChained)) return false;
            if (_player.LastingEffectHolder.HasEffect<MindControlEffect>()) return false;
            if (_player.IsDead) return false;
            if (!isOwned) return false;
            return true;
        }
    }

    /// <summary>
    /// Has no ownership check, unlike CanAttack, and requires the player to be grounded. Dance is
    /// checked last, so a player who is already dancing cannot start again.
    /// </summary>
    public bool IsCanDance
    {
        get
        {
            if (HasState(PlayerState.Eat)) return false;
            if (HasState(PlayerState.Kick)) return false;
            if (HasState(PlayerState.SuperKnockBack)) return false;
            if (HasState(PlayerState.Smash)) return false;
            if (HasState(PlayerState.Charge)) return false;
            if (HasState(PlayerState.Attack)) return false;
            if (HasState(PlayerState.Stun)) return false;
            if (HasState(PlayerState.Production)) return false;
            if (HasState(PlayerState.Ending)) return false;
            if (HasState(PlayerState.Frozen)) return false;
            if (HasState(PlayerState.Eaten)) return false;
            if (HasState(PlayerState.SnakeChained)) return false;
            if (!_player.Item.IsGrounded) return false;
            if (_player.IsDead) return false;
            if (IsBlockMove) return false;
            if (HasState(PlayerState.Dance)) return false;
            return true;
        }
    }

    /// <summary>
    /// Besides the flags, a Vomit visual state on the player's visual controller blocks entering.
    /// </summary>
    public bool CanDoorIn
    {
        get
        {
            if (HasState(PlayerState.Production)) return false;
            if (HasState(PlayerState.Ending)) return false;
            if (HasState(PlayerState.Frozen)) return false;
            if (HasState(PlayerState.Eaten)) return false;
            if (HasState(PlayerState.SnakeChained)) return false;
            if (_player.PlayerObjectController.VisualController.HasAnyVisualState(VisualState.Vomit)) return false;
            if (IsBlockMove) return false;
            return true;
        }
    }
    /// <summary>
    /// Requires ownership like CanAttack, but ignores death and the HoldingItem flag.
    /// </summary>
    public bool CanPickUpOrDrop
    {
        get
        {
            if (HasState(PlayerState.Charge)) return false;
            if (HasState(PlayerState.Eat)) return false;
            if (HasState(PlayerState.Stun)) return false;
            if (HasState(PlayerState.Production)) return false;
            if (HasState(PlayerState.Ending)) return false;
            if (HasState(PlayerState.Shocked)) return false;
            if (HasState(PlayerState.Frozen)) return false;
            if (HasState(PlayerState.Eaten)) return false;
            if (HasState(PlayerState.SnakeChained)) return false;
            if (!isOwned) return false;
            
            return true;
        }
    }

    /// <summary>
    /// Reads the opposite way from the Can properties: true as soon as any listed flag is set,
    /// false only when none are.
    /// </summary>
    public bool IsFixedSight
    {
        get
        {
            if (HasState(PlayerState.Smash)) return true;
            if (HasState(PlayerState.HoldingItem)) return true;
            if (HasState(PlayerState.Charge)) return true;
            if (HasState(PlayerState.Eat)) return true;
            if (HasState(PlayerState.Ending)) return true;
            if (HasState(PlayerState.Frozen)) return true;
            if (HasState(PlayerState.Production)) return true;
            if (HasState(PlayerState.SnakeChained)) return true;
            return false;
        }
    }
    /// <summary>
    /// Also true when any listed flag is set. Its list differs from IsFixedSight's: Roll, Kick and
    /// SuperKnockBack lock flipping, while Smash, HoldingItem and Charge do not.
    /// </summary>
    public bool IsLockFlip
    {
        get
        {
            if (HasState(PlayerState.Eat)) return true;
            if (HasState(PlayerState.Roll)) return true;
            if (HasState(PlayerState.Kick)) return true;
            if (HasState(PlayerState.Ending)) return true;
            if (HasState(PlayerState.SuperKnockBack)) return true;
            if (HasState(PlayerState.Frozen)) return true;
            if (HasState(PlayerState.Production)) return true;
            if (HasState(PlayerState.SnakeChained)) return true;
            return false;
        }
    }

    /// <summary>
    /// Besides the flags, it requires the player to be grounded, not under either Player freeze,
    /// alive, and not move-blocked.
    /// </summary>
    public bool CanRoll
    {
        get
        {
            if (HasState(PlayerState.Eat)) return false;
            if (HasState(PlayerState.Roll)) return false;
            if (HasState(PlayerState.SuperKnockBack)) return false;
            if (HasState(PlayerState.Stun)) return false;
            if (HasState(PlayerState.Production)) return false;
            if (HasState(PlayerState.Ending)) return false;
            if (HasState(PlayerState.Shocked)) return false;
            if (HasState(PlayerState.Frozen)) return false;
            if (HasState(PlayerState.Eaten)) return false;
            if (HasState(PlayerState.SnakeChained)) return false;
            if (!_player.Item.IsGrounded) return false;
            if (_player.IsFreezeMove) return false;
            if (_player.IsFreeze) return false;
            if (_player.IsDead) return false;
            if (IsBlockMove) return false;
            return true;
        }
    }

    /// <summary>
    /// Unlike the other checks, this one needs a flag to be present: without Holding it returns
    /// false. Holded blocks eating only together with AI, and being airborne blocks it only for AI
    /// players.
    /// </summary>
    public bool CanEat
    {
        get
        {
            if (HasState(PlayerState.Charge)) return false;
            if (HasState(PlayerState.Eat)) return false;
            if (!HasState(PlayerState.Holding)) return false;
            if (HasState(PlayerState.Stun)) return false;
            if (HasState(PlayerState.Production)) return false;
            if (HasState(PlayerState.Ending)) return false;
            if (HasState(PlayerState.Holded) && HasState(PlayerState.AI)) return false;
            if (HasState(PlayerState.Shocked)) return false;
            if (HasState(PlayerState.Frozen)) return false;
            if (HasState(PlayerState.SnakeChained)) return false;
            if (!_player.Item.IsGrounded&&HasState(PlayerState.AI)) return false;
            if (_player.PlayerObjectController.VisualController.HasAnyVisualState(VisualState.Vomit)) return false;
            if (_player.IsDead) return false;
            return true;
        }
    }

    /// <summary>
    /// Matches CanEat except that it neither requires Holding nor checks the Vomit visual state, so
    /// it can answer true before anything is held.
    /// </summary>
    public bool IsCanPredictEat
    {
        get
        {
            if (HasState(PlayerState.Charge)) return false;
            if (HasState(PlayerState.Eat)) return false;
            if (HasState(PlayerState.Stun)) return false;
            if (HasState(PlayerState.Production)) return false;
            if (HasState(PlayerState.Ending)) return false;
            if (HasState(PlayerState.Holded) && HasState(PlayerState.AI)) return false;
            if (HasState(PlayerState.Shocked)) return false;
            if (HasState(PlayerState.Frozen)) return false;
            if (HasState(PlayerState.SnakeChained)) return false;
            if (!_player.Item.IsGrounded && HasState(PlayerState.AI)) return false;
            if (_player.IsDead) return false;
            return true;
        }
    }
    
    /// <summary>
    /// Blocks only when both Holded and AI are set; any other combination allows cancelling.
    /// </summary>
    public bool CanCancelEat
    {
        get
        {
            if (HasState(PlayerState.Holded) && HasState(PlayerState.AI)) return false;
            return true;
        }
    }

    /// <summary>
    /// True when any of the four flags is set, false otherwise.
    /// </summary>
    public bool CancelThrow
    {
        get
        {
            if (HasState(PlayerState.Eat)) return true;
            if (HasState(PlayerState.Production)) return true;
            if (HasState(PlayerState.Ending)) return true;
            if (HasState(PlayerState.SnakeChained)) return true;
            return false;
        }
    }

    /// <summary>
    /// 이동 제한 여부
    /// </summary>
    public bool CanMove
    {
        // Dance and Shocked block movement here, though they do not block CanAttack. IsBlockMove
        // is checked last.
        get
        {
            if (HasState(PlayerState.Eat)) return false;
            if (HasState(PlayerState.Roll)) return false;
            if (HasState(PlayerState.Dance)) return false;
            if (HasState(PlayerState.Kick)) return false;
            if (HasState(PlayerState.SuperKnockBack)) return false;
            if (HasState(PlayerState.Stun)) return false;
            if (HasState(PlayerState.Production)) return false;
            if(HasState(PlayerState.Shocked)) return false;
            if (HasState(PlayerState.Frozen)) return false;
            if (HasState(PlayerState.Eaten)) return false;
            if (HasState(PlayerState.SnakeChained)) return false;
            if (_player.IsDead) return false;
            if (IsBlockMove) return false;
            return true;
        }
    }

    /// <summary>
    /// Uses isLocalPlayer instead of isOwned, so only the local player's own instance can reload.
    /// </summary>
    public bool CanReload
    {
        get
        {
            if (HasState(PlayerState.Eat)) return false;
            if (HasState(PlayerState.Reload)) return false;
            if(HasState(PlayerState.HoldingItem)) return false;
            if (HasState(PlayerState.Stun)) return false;
            if (HasState(PlayerState.Production)) return false;
            if (HasState(PlayerState.Ending)) return false;
            if (HasState(PlayerState.Frozen)) return false;
            if (HasState(PlayerState.SnakeChained)) return false;
            if (_player.IsDead) return false;
            if (!isLocalPlayer) return false;
            return true;
        }
    }

    /// <summary>
    /// Like CanReload, it is limited to the local player, and it also requires the player to be
    /// grounded.
    /// </summary>
    public bool CanKick
    {
        get
        {
            if (HasState(PlayerState.Eat)) return false;
            if (HasState(PlayerState.Kick)) return false;
            if (HasState(PlayerState.Stun)) return false;
            if (HasState(PlayerState.SuperKnockBack)) return false;
            if (HasState(PlayerState.Production)) return false;
            if (HasState(PlayerState.Ending)) return false;
            if (HasState(PlayerState.ProtectTheKing)) return false;
            if (HasState(PlayerState.Frozen)) return false;
            if (HasState(PlayerState.SnakeChained)) return false;
            if (!_player.Item.IsGrounded) return false;
            if (_player.IsDead) return false;
            if (!isLocalPlayer) return false;
            return true;
        }
    }

    /// <summary>
    /// Has no death or ownership check; only these five flags prevent knockback.
    /// </summary>
    public bool IsCanKnockBack
    {
        get
        {
            if (HasState(PlayerState.SuperKnockBack)) return false;
            if (HasState(PlayerState.Production)) return false;
            if (HasState(PlayerState.Ending)) return false;
            if (HasState(PlayerState.Frozen)) return false;
            if (HasState(PlayerState.Eaten)) return false;
            return true;
        }
    }

    /// <summary>
    /// Read-only, so this instance is never replaced. Several checks above test it directly as a
    /// condition, so State must convert to bool.
    /// </summary>
    public readonly State IsBlockMove = new ();
}
