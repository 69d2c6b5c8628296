/*
 * Unity component that owns one BasePlayerController and swaps it whenever PlayerType is assigned.
 * Local reads input, Remote mirrors the synced aim, and AI hands control to AIPlayerController.
 * Awake caches the sibling components, turns PlayerInput off and builds the starting controller.
 * Update, gizmo drawing and destruction are then forwarded to whichever controller is current.
 * Each swap also adds or removes the AI state condition, and on the server an armor bonus and the
 * AI visual.
 */
using System;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.InputSystem;

public class PlayerController : MonoBehaviour
{
    BasePlayerController _playerController;
    public PlayerInput PlayerInput { get; private set; } 
    PlayerType _playerType = PlayerType.Remote;
    public PlayerType PlayerType
    {
        get => _playerType;
        // Every assignment rebuilds the controller, even one that repeats the current value.
        set
        {
            _playerType = value;
            UpdateControllerType();
        }
    }

    /// <summary>
    /// Disposes the previous controller and builds a new one on every type change.
    /// </summary>
    void UpdateControllerType()
    {
        // The old controller is disposed before the new one is built. This lets a
        // LocalPlayerController release the shared action-map callbacks before a new local
        // controller takes them.
        _playerController?.Dispose();
        switch (_playerType)
        {
            case PlayerType.Local:
                _playerController = new LocalPlayerController(this);
                
                Player.State.RemoveStateCondition(PlayerState.AI);
                if (Mirror.NetworkServer.active)
                {
                    // Removing modifiers whose source is this component undoes the +20 armor that
                    // the AI case adds, so switching from AI restores the base armor.
                    _playerController.PlayerController.Player.Stat.Armor.RemoveStatModifierFromSource(this);
                    _playerController.PlayerController.Player.PlayerObjectController.VisualController.RemoveVisualState(VisualState.AI);
                }
                break;
            case PlayerType.Remote:
                _playerController = new RemotePlayerController(this);
                Player.State.RemoveStateCondition(PlayerState.AI);
                
                if (Mirror.NetworkServer.active)
                {
                    _playerController.PlayerController.Player.Stat.Armor.RemoveStatModifierFromSource(this);
                    _playerController.PlayerController.Player.PlayerObjectController.VisualController.RemoveVisualState(VisualState.AI);
                }
                break;
            case PlayerType.AI:
                _playerController = new AIPlayerController(this);
                Player.State.AddStateCondition(PlayerState.AI);
                
                if (Mirror.NetworkServer.active)
                {
                    // Stat and visual changes are made only where NetworkServer is active, while
                    // the state condition changes everywhere.
                    _playerController.PlayerController.Player.Stat.Armor.AddStatModifier(new StatModifierAdditive(this, 20, StatOrderType.First));
                    _playerController.PlayerController.Player.PlayerObjectController.VisualController.AddVisualState(VisualState.AI, this);
                }
                break;
            default:
                throw new ArgumentOutOfRangeException();
        }
    }
    
    public Player Player { get; private set; }
    
    public PlayerAttack PlayerAttack { get; private set; }
    public PlayerWatching PlayerWatching { get; private set; }
    public PlayerEat PlayerEat { get; private set; }
    public PlayerMove PlayerMove { get; private set; }
    public PlayerKick PlayerKick { get; private set; }
    public PlayerItemHolderController PlayerItemHolderController { get; private set; }
    public PlayerDance PlayerDance { get; private set; }
    public PlayerRoll PlayerRoll { get; private set; }
    public LocalPlayerController LocalPlayerController => _playerController as LocalPlayerController;
    public AIPlayerController AIPlayerController => _playerController as AIPlayerController;
    /// <summary>
    /// Returns the obstacle that the current controller fetched with GetComponent when it was
    /// built.
    /// </summary>
    public NavMeshObstacle NavMeshObstacle => _playerController.NavMeshObstacle;

    private void Awake()
    {
        Player = GetComponent<Player>();
        PlayerKick = GetComponent<PlayerKick>();
        PlayerEat = GetComponent<PlayerEat>();
        PlayerAttack = GetComponent<PlayerAttack>();
        PlayerWatching = GetComponent<PlayerWatching>();
        PlayerMove = GetComponent<PlayerMove>();
        PlayerDance = GetComponent<PlayerDance>();
        PlayerRoll = GetComponent<PlayerRoll>();
        PlayerItemHolderController = GetComponent<PlayerItemHolderController>();
        PlayerInput = GetComponent<PlayerInput>();
        // Stays off until a LocalPlayerController enables it.
        PlayerInput.enabled = false;

        // _playerType starts as Remote, so a RemotePlayerController exists before the first Update
        // runs.
        UpdateControllerType();
    }

    private void OnDrawGizmosSelected()
    {
        _playerController?.OnDrawGizmos();
    }
    
    private void Update()
    {
        // _playerController is always assigned in Awake, so no null check is needed here.
        _playerController.Update();
    }
    
    private void OnDestroy()
    {
        _playerController?.Dispose();
    }
}
