/*
 * Keeps a networked player's identity (player id, connection id, username) in step between the
 * Mirror server and its clients, and drives the visuals that depend on that id. The server calls
 * Initialize, which applies the values locally and broadcasts RpcInitialize. A client that starts
 * after that broadcast asks again through CmdRequestSyncPlayer, which resends the stored values
 * once the server has an id. RpcInitialize registers the player with PlayerManager once per pooled
 * lifetime, guarded by IsInitialized, which OnDespawned clears. A loop started in Awake samples
 * round-trip time on the owning client each second and sends it to the server, which relays it to
 * the other clients.
 */
using System;
using System.Collections.Generic;
using _02.Scripts;
using Cysharp.Threading.Tasks;
using CyvaVan.GameLog;
using CyvaVan.Util;
using Mirror;
using R3;
using Steamworks;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Debug = UnityEngine.Debug;

/// <summary>
/// Pooled object: OnDespawned resets both initialization flags, so the next spawn runs the one-time
/// registration in RpcInitialize again.
/// </summary>
public class PlayerObjectController : NetworkBehaviour, IPoolable, IPoolSpawn, IPoolDespawn {
    /// <summary>
    /// Indexed by PlayerId; its length sets the valid id range that ApplyPlayerId and RpcInitialize
    /// check against.
    /// </summary>
    [SerializeField] private Color[] playerColors;
    [SerializeField] private PlayerSkinColorController playerSkinColorController;
    [SerializeField] private string[] playerMinimapIconPath;
    /// <summary>
    /// Built in Awake with one entry per path, at the same index as the player id that uses it.
    /// </summary>
    private LazyAddressable<Sprite>[] playerMinimapIcon;
    [SerializeField] public Image playerLevelSprite;
    [SerializeField] private TMP_Text playerNameText;
    public SpriteRenderer LuciferFace;
    [Serializable]
    private class PlayerSpriteRenderers {
        public SpriteRenderer Face;
        public SpriteRenderer Hair;
    }
    /// <summary>
    /// Indexed by player id; ChangeSprite enables the face and hair of the matching entry and
    /// disables the others.
    /// </summary>
    [SerializeField] private List<PlayerSpriteRenderers> _playerSpriteRenderers;
    [SerializeField] private SpriteRenderer _crownSpriteRenderer;

    // ReSharper disable once Unity.RedundantSerializeFieldAttribute
    [field: SerializeField] public int PlayerId { get; private set; } = -1;
    /// <summary>
    /// PlayerId above starts at -1, meaning no id yet; CmdRequestSyncPlayer ignores requests while
    /// it is negative.
    /// </summary>
    [field: SerializeField] public int ConnectionId { get; private set; } = -1;
    [field: SerializeField] public Player Player { get; private set; }
    [field: SerializeField] public string Username { get; private set; }
    public bool IsInitialized { get; private set; }
    public bool IsColoredUsernameInitialized { get; private set; }

    /// <summary>
    /// Uses icon 0 while PlayerId is still -1, before any id has been applied.
    /// </summary>
    public Sprite PlayerFaceSprite {
        get => PlayerId >= 0 ? playerMinimapIcon[PlayerId].Value : playerMinimapIcon[0].Value;
    }

    public LazyAddressable<Sprite> PlayerFaceSpritePath {
        get => PlayerId >= 0 ? playerMinimapIcon[PlayerId] : playerMinimapIcon[0];
    }

    public LazyAddressable<Sprite>[] PlayerMinimapIcon => playerMinimapIcon;
    public PlayerSkinColorController PlayerSkinColorController => playerSkinColorController;

    private VisualController _visualController;

    // Medal System
    private static readonly HashSet<ulong> GoldenMedalSteamIds = new HashSet<ulong>
    {
        76561198811128286,
        76561198005027146,
        76561198206844509
    };

    private static readonly HashSet<ulong> SilverMedalSteamIds = new HashSet<ulong>
    {
        76561199006853790,
        76561198826328248
    };

    public PlayerAttack PlayerAttack { get; private set; }
    public VisualController VisualController => _visualController;


    /// <summary>
    /// Valid only after an id has been applied, since PlayerId starts at -1.
    /// </summary>
    public Color Color {
        get {
            return playerColors[PlayerId];
        }
    }

    [SerializeField] private WatchingDirectionUI _watchingDirectionUI;
    public string ColoredUsername { get; private set; }


    [SerializeField] private GameObject _devilWings;
    public GameObject DevilWings => _devilWings;

    public WatchingDirectionUI WatchingDirectionUI => _watchingDirectionUI;

    private bool _isEnding;

    /// <summary>
    /// Mirrors the flag into the state conditions, the movement mode and the fall animation; Player
    /// must already be set, which Awake does.
    /// </summary>
    public bool Ending {
        get => _isEnding;
        set {
            _isEnding = value;
            if (_isEnding) {
                Player.State.AddStateCondition(PlayerState.Ending);
            }
            else {
                Player.State.RemoveStateCondition(PlayerState.Ending);
            }
            Player.Move.IsEndingMode = value;
            Player.Attack.playerAnimation.Fall(value);
        }
    }


    private readonly ReactiveProperty<int> _ping = new(0);
    public ReadOnlyReactiveProperty<int> Ping => _ping;

    private void Awake() {
        _visualController = GetComponentInChildren<VisualController>();
        PlayerAttack = GetComponent<PlayerAttack>();
        Player = GetComponent<Player>();
        playerMinimapIcon = new LazyAddressable<Sprite>[playerMinimapIconPath.Length];
        for (var i = 0; i < playerMinimapIconPath.Length; i++) {
            playerMinimapIcon[i] = new LazyAddressable<Sprite>(playerMinimapIconPath[i]);
        }

        // Runs until the object is destroyed, when the token from GetCancellationTokenOnDestroy
        // cancels the delay and the loop ends.
        UpdatePingAsync().Forget();
    }

    private async UniTaskVoid UpdatePingAsync() {
        var token = this.GetCancellationTokenOnDestroy();
        while (!token.IsCancellationRequested) {
            // Only the owning client measures; LastRtt is in seconds, so 0.085 becomes 85 ms.
            if (isLocalPlayer && NetworkClient.isConnected) {
                _ping.Value = (int)(NetworkTime.LastRtt * 1000);
                // Sampling continues while the client is not yet ready, but the value is sent to
                // the server only once it is ready.
                if (NetworkClient.ready) {
                    CmdUpdatePing(_ping.Value);
                }
            }
            await UniTask.Delay(1000, cancellationToken: token);
        }
    }

    [Command(requiresAuthority = false)]
    void CmdUpdatePing(int pingValue) {
        _ping.Value = pingValue;
        // The server stores the value, then forwards it to every client.
        RpcUpdatePing(pingValue);
    }

    void RpcUpdatePing(int pingValue) {
        // The owning client keeps its own measured value instead of the echoed one.
        if (!isLocalPlayer) {
            _ping.Value = pingValue;
        }
    }

    public override void OnStartClient() {
        // A client that missed the server's broadcast asks for the current identity.
        if (IsInitialized) return;
        CmdRequestSyncPlayer();
    }

    [Server]
    public void Initialize(int id, int connectionId, string username) {
        // Unity null check: does nothing if the component has been destroyed.
        if (!this) {
            return;
        }

        ApplyPlayerId(id, connectionId);
        ApplyUsername(username);
        // Sends the stored values, so if ApplyPlayerId rejected the id, clients receive the
        // previous PlayerId (-1 on a fresh object) and take the out-of-range branch of
        // RpcInitialize.
        RpcInitialize(PlayerId, ConnectionId, Username);
    }

    [Command(requiresAuthority = false)]
    private void CmdRequestSyncPlayer() {
        // Initialize has not run on the server yet; it will broadcast to every client when it
        // does.
        if (PlayerId < 0) {
            return;
        }

        RpcInitialize(PlayerId, ConnectionId, Username);
    }

    [Command(requiresAuthority = false)]
    private void CmdAddGoldenMedal() {
        _visualController.AddVisualState(VisualState.GoldenMedal);
    }

    [Command(requiresAuthority = false)]
    private void CmdAddSilverMedal() {
        _visualController.AddVisualState(VisualState.SilverMedal);
    }

    [ClientRpc]
    public void RpcInitialize(int id, int connectionId, string username) {
        // The values are applied on every call; only the registration below is skipped once
        // IsInitialized is set.
        ApplyPlayerId(id, connectionId);
        ApplyUsername(username);

        if (IsInitialized) {
            return;
        }

        // With an invalid id the player is made immune to damage and unregistered, and
        // IsInitialized stays false, so WaitForInitializeAsync keeps waiting.
        if (id < 0 || id >= playerColors.Length) {
            Player.TakeDamagePreProcessor.AddPreProcessor(InvincibilityPreProcessor, true);
            Player.Unregister();
            Debug.LogException(new ArgumentOutOfRangeException(nameof(id), id, "Player ID is out of range."));
            return;
        }


        PlayerManager.Instance.PlayerInit(this);
        IsInitialized = true;

        TrackingHelper.UpdateContext();

        // Control guides and the medal check run only on the owning client.
        if (isLocalPlayer) {
            ControlGuide.AddGuide(Controls.Instance.Player.Attack, "Settings_ControlAttack_Keyboard");
            ControlGuide.AddGuide(Controls.Instance.Player.Kick, "Settings_ControlKick_Keyboard");
            ControlGuide.AddGuide(Controls.Instance.Player.Roll, "Settings_ControlRoll_Keyboard");

            // Medal
            var steamId = SteamClient.SteamId.Value;
            if (GoldenMedalSteamIds.Contains(steamId)) {
                CmdAddGoldenMedal();
            }
            else if (SilverMedalSteamIds.Contains(steamId)) {
                CmdAddSilverMedal();
            }
        }
    }

    /// <summary>
    /// Zeroes the damage and marks the event not processable, so hits have no effect.
    /// </summary>
    private void InvincibilityPreProcessor(AttackEvent attackEvent) {
        attackEvent.damage = 0;
        attackEvent.isProcessable = false;
    }

    /// <summary>
    /// Tints the level sprite with the id's color and shows only that id's face and hair. The crown
    /// is shown for id 0; for any other id it is hidden while the other entries are walked, e.g. id
    /// 2 hides it at i = 0.
    /// </summary>
    public void ChangeSprite(int id) {
        playerLevelSprite.color = playerColors[id];
        for (var i = 0; i < _playerSpriteRenderers.Count; i++) {
            if (i == id) {
                _playerSpriteRenderers[i].Face?.gameObject.SetActive(true);
                if (id == 0) _crownSpriteRenderer?.gameObject.SetActive(true);
                _playerSpriteRenderers[i].Hair?.gameObject.SetActive(true);
            }
            else {
                if (id != 0) _crownSpriteRenderer?.gameObject.SetActive(false);
                _playerSpriteRenderers[i].Face?.gameObject.SetActive(false);
                _playerSpriteRenderers[i].Hair?.gameObject.SetActive(false);
            }
        }
    }

    private void ApplyPlayerId(int id, int connectionId) {
        if (id < 0 || id >= playerColors.Length) {
            Debug.LogException(new ArgumentOutOfRangeException(nameof(id), id, "Player ID is out of range."));
            return;
        }

        // The sprite is switched before PlayerId is stored.
        ChangeSprite(id);
        PlayerId = id;
        ConnectionId = connectionId;
    }

    public void ApplyUsername(string username) {
        var previousUsername = Username;
        Username = username;
        playerNameText.text = username;
        // The owning player sees their own name wrapped in a rich-text color tag; other players'
        // names stay plain.
        ColoredUsername = Player.isLocalPlayer ? $"<color=#6FDA60>{Username}</color>" : Username;
        if (Player.isLocalPlayer) {
            playerNameText.text = ColoredUsername;
        }

        // Records the name under the current PlayerId, so ApplyPlayerId has to run first, as both
        // callers do.
        GameStatistic.AddPlayerName(PlayerId, username);
        IsColoredUsernameInitialized = true;

        // Logs a join only when the name changes; the first call (previous name null) logs, and
        // repeated RPCs with the same name do not.
        if (previousUsername != username) {
            GameLogger.LogLocal(new PlayerJoinLog { PlayerName = Username });
        }
    }

    public void OnSpawned() {
    }

    public void OnDespawned() {
        IsInitialized = false;
        IsColoredUsernameInitialized = false;
    }


    /// <summary>
    /// Polls once per frame until RpcInitialize succeeds; the token is the only other way out.
    /// </summary>
    public async UniTask WaitForInitializeAsync(System.Threading.CancellationToken token = default) {
        while (!IsInitialized) {
            await UniTask.Yield(token);
        }
    }
}
