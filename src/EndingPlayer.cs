using System.Collections.Generic;
using System.Linq;
using Utils;
using Mirror;
using UnityEngine;

public class EndingPlayer : NetworkBehaviour
{
    [SerializeField]
    private EndingRopePhysics ropePhysics;
    [SerializeField]
    private List<EndingRopePlayer> ropePlayers = new List<EndingRopePlayer>();
    [SerializeField]
    private float maxDistance = 5f;

    [Header("Rope Network Sync")]
    [SerializeField]
    private float correctionStrength = 30f;
    
    [Header("Player Position Network Sync")]
    [SerializeField]
    private float positionCorrectionSpeed = 10f;

    // Sync Field
    [SyncVar]
    private float _syncedPosition;

    // Position
    private float _currentPosition;
    private float _currentUpdatePosition;

    // Misprediction
    private float _lastPosition;
    private float _nextPosition;

    // Client Side
    private float _clientLastPosition;
    private float _clientNextPosition;
    private Vector3[] _serverRopePlayerPositions;

    /// <summary>
    /// True for an empty list as well, because TrueForAll over no elements returns true.
    /// </summary>
    public bool AllDead
    {
        get
        {
            return ropePlayers.TrueForAll(rp => rp.IsDead);
        }
    }

    private EndingRopePlayer _localRopePlayer;

    public void SetPlayerInvincible(bool isInvincible)
    {
        foreach (var rp in ropePlayers)
        {
            rp.IsInvincible = isInvincible;
        }
    }

    public void SetMoveInput(Vector2 direction)
    {
        if (_localRopePlayer != null)
        {
            _localRopePlayer.SetMoveInput(direction);
        }
    }

    /// <summary>
    /// Awake is called when the script instance is being loaded.
    /// </summary>
    private void Awake()
    {
        // Player slots are indexed by list position, so PlayerId has to equal the player's index
        // in ropePlayers. If no index matches, Find returns null and the next line throws.
        _localRopePlayer = ropePlayers.Find(rp => ropePlayers.IndexOf(rp) == LocalPlayer.Controller.PlayerId);
        _localRopePlayer.SetLocalPlayer();
    }

    /// <summary>
    /// This function is called every fixed framerate frame, if the MonoBehaviour is enabled.
    /// </summary>
    void FixedUpdate()
    {
        if (ropePlayers.Count == 0) return;

        // Get velocity of the first living player
        float leadVelocity = 0f;

        for (int i = 0; i < ropePlayers.Count; i++)
        {
            if (!ropePlayers[i].IsDead)
            {
                leadVelocity = ropePlayers[i].Velocity;
                break;
            }
        }

        // Prediction object
        _lastPosition = _currentPosition;
        // Only the first living player's velocity moves the whole rope; if everyone is dead the
        // velocity stays 0 and the position holds still.
        _currentPosition += leadVelocity * Time.fixedDeltaTime;
        // Keeps the shared position inside plus or minus maxDistance before it is stored as the
        // next interpolation target.
        _currentPosition = Mathf.Clamp(_currentPosition, -maxDistance, maxDistance);
        _nextPosition = _currentPosition;

        // Apply movement
        foreach (var rp in ropePlayers)
        {
            // Every player pushes the rope at its own point, dead ones included, scaled by its
            // ForceMultiplier.
            ropePhysics.AddForceAtLength(rp.PositionOnRope, Vector2.right * rp.Velocity * rp.ForceMultiplier);
        }

        if (isServer)
        {
            // On the server the predicted position is authoritative and becomes the SyncVar that
            // clients correct toward.
            _syncedPosition = _currentPosition;
            
            // Synchronisiere RopePlayer-Positionen an alle Clients
            SyncRopePlayersToClients();
        }
        else
        {
            // Client Prediction Correction
            _currentPosition = Mathf.Lerp(_currentPosition, _syncedPosition, Time.fixedDeltaTime * positionCorrectionSpeed);

            // Shifts the pair that Update interpolates between; this must run after the correction
            // so the rendered target includes it.
            _clientLastPosition = _clientNextPosition;
            _clientNextPosition = _currentPosition;
        }
    }

    /// <summary>
    /// Sammelt alle RopePlayer-Positionen und sendet sie an alle Clients
    /// </summary>
    private void SyncRopePlayersToClients()
    {
        if (ropePlayers.Count == 0) return;
        
        // Sammle alle tatsächlichen Positionen
        if (_serverRopePlayerPositions == null || _serverRopePlayerPositions.Length != ropePlayers.Count)
        {
            _serverRopePlayerPositions = new Vector3[ropePlayers.Count];
        }
        
        for (int i = 0; i < ropePlayers.Count; i++)
        {
            var (position, rotation) = ropePhysics.GetPositionAndRotationAtLength(ropePlayers[i].PositionOnRope);
            _serverRopePlayerPositions[i] = position;
        }
        
        // Sende alle Positionen an alle Clients
        RpcApplyRopePlayerCorrection(_serverRopePlayerPositions);
    }

    /// <summary>
    /// Wendet Korrekturkräfte basierend auf der autoritativen Server-Position an (erhält Momentum)
    /// </summary>
    [ClientRpc]
    private void RpcApplyRopePlayerCorrection(Vector3[] serverPositions)
    {
        // Server kann auch Client-Code ausführen (Host-Modus), überspringen
        if (isServer)
            return;
        
        // Korrigiere nur mit Force, nicht mit direkter Position - erhält Momentum
        for (int i = 0; i < ropePlayers.Count && i < serverPositions.Length; i++)
        {
            // Berechne tatsächliche lokale Position
            var (localPosition, _) = ropePhysics.GetPositionAndRotationAtLength(ropePlayers[i].PositionOnRope);
            
            // Berechne Correction-Kraft zum Server-Ziel
            Vector3 correction = (serverPositions[i] - localPosition) * correctionStrength;
            
            // Wende Korrektur-Kraft auf Seil an (erhält Momentum des Seils)
            ropePhysics.AddForceAtLength(ropePlayers[i].PositionOnRope, correction);
        }
    }

    /// <summary>
    /// Update is called once per frame.
    /// </summary>
    void Update()
    {
        // Neue Transform
        if (NetworkServer.active)
        {
            // Fraction of the current fixed step already elapsed, used to blend the last two
            // fixed-step positions so rendering stays smooth between physics ticks. Example:
            // fixedDeltaTime 0.02, Time.time 0.105, fixedTime 0.10 gives 0.25. Mathf.Lerp clamps
            // values outside 0..1.
            float lerpAmount = (Time.time - Time.fixedTime) / Time.fixedDeltaTime;
            _currentUpdatePosition = Mathf.Lerp(_lastPosition, _nextPosition, lerpAmount);
        }
        else
        {
            float lerpAmount = (Time.time - Time.fixedTime) / Time.fixedDeltaTime;
            _currentUpdatePosition = Mathf.Lerp(_clientLastPosition, _clientNextPosition, lerpAmount);
        }

        transform.localPosition = new Vector3(_currentUpdatePosition, transform.localPosition.y, transform.localPosition.z);

        foreach (var rp in ropePlayers)
        {
            var (position, rotation) = ropePhysics.GetPositionAndRotationAtLength(rp.PositionOnRope);

            rp.SetTransformOnRope(position, rotation);
        }
    }
}
