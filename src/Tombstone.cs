/*
 * Networked tombstone item that stands in for a dead player. ServerInitialize sets the player on
 * the server and RPCs every client to bind the camera, name text, per-player sprite, help texts
 * and trait icon. While bound, Update keeps the player at the tombstone (or the tombstone at the
 * player during knockback) and lets the local player or an owned AI request a flinch. CmdFlinch on
 * the server picks a strong or weak hop, and RpcFlinch plays it on each client and pushes nearby
 * items. Eating it zooms the local camera, and ReSpawn revives the player there and removes the
 * item.
 */
using System;
using System.Linq;
using System.Threading;
using Cysharp.Threading.Tasks;
using DG.Tweening;
using DG.Tweening.Core;
using Traits;
using CyvaVan.Util;
using Mirror;
using TMPro;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.Controls;
using UnityEngine.SceneManagement;
using UnityEngine.Serialization;
using Utils;
using Random = UnityEngine.Random;

public class Tombstone : NetworkBehaviour, IPoolable
{
        public Item TombStoneItem { get; private set; }
    public Collider2D Collider2D { get; private set; }
    
    [SerializeField] private string[] tombstoneSpritesIds;
    private LazyAddressable<Sprite>[] _tombstoneSprites;
    /// <summary>
    /// The player's Id indexes the sprite array, so every Id must be below the length of
    /// tombstoneSpritesIds.
    /// </summary>
    private string TombstonePath => (string)_tombstoneSprites[_player.Id];
    [SerializeField] private AnimationCurve eatCameraCurve = AnimationCurve.Linear(0, 0, 1, 1);
    
    [SerializeField] private LanguageText playerNameText;
    [SerializeField] private TMP_Text[] helpText;
    [SerializeField] private Traits.BlackHole blackHole;
    /// <summary>
    /// The x and y values are the minimum and maximum hop distance of a successful flinch.
    /// </summary>
    [FormerlySerializedAs("_flinchPower")][SerializeField] private Vector2 flinchPower = new Vector2(0.1f , 0.3f);
    
    /// <summary>
    /// After this many weak flinches in a row, the next flinch is forced strong.
    /// </summary>
    [FormerlySerializedAs("_maxFlinchFailCount")] [SerializeField] private int maxFlinchFailCount = 10;
    
    
    private int _flinchCount = 0;
    
    public event Action<Vector2, bool> OnFlinch;
    
    private CancellationTokenSource _eatCameraCancellationTokenSource;

    private Player _player;
    
    public Player Player => _player;
    
    private SpriteRenderer _spriteRenderer;
    private CustomNetworkAnimator _networkAnimator;
    
    private string _traitId = string.Empty;
    
    /// <summary>
    /// Blocks new flinch input until the hop completes or CancelFlinch runs.
    /// </summary>
    private bool _isFlinching = false;
    private bool _isKnockedBack = false;
    private CancellationTokenSource _flinchCancellationTokenSource;
    private readonly int _flinchTrigger = Animator.StringToHash("Flinch");
    
    private void Awake()
    {
        TombStoneItem = GetComponent<Item>();
        Collider2D = GetComponentInChildren<Collider2D>();
        _spriteRenderer = GetComponentInChildren<SpriteRenderer>();
        _networkAnimator = GetComponentInChildren<CustomNetworkAnimator>();
        _tombstoneSprites = new LazyAddressable<Sprite>[tombstoneSpritesIds.Length];
        for (int i = 0; i < tombstoneSpritesIds.Length; i++)
        {
            _tombstoneSprites[i] = new LazyAddressable<Sprite>(tombstoneSpritesIds[i]);
        }
        
        TombStoneItem.OnStartEat += OnStartEat;
        TombStoneItem.OnCancelEat += OnCancelEat;
        
        // Cached so InitializeTombstoneTraitAsync can find the matching trait.
        _traitId = GetComponent<InstantTraitSelector>().TraitId;
    }

    private void Update()
    {
        if (_player == null)
        {
            return;
        }

        // During knockback the tombstone follows the player and copies its sprite offset. The flag
        // makes the tombstone's own offsets get restored once, on the first frame after knockback
        // ends.
        if (_player.Move.IsKnockedBack)
        {
            transform.position = _player.transform.position;
            TombStoneItem.itemSpriteTransform.localPosition = _player.Item.itemSpriteTransform.localPosition;
            TombStoneItem.itemSpriteTransform.localRotation = _player.Item.itemSpriteTransform.localRotation;
            _isKnockedBack = true;
            return;
        }
        if (_isKnockedBack)
        {
            TombStoneItem.itemSpriteTransform.localPosition = TombStoneItem.itemSpriteTransformOffset;
            TombStoneItem.itemSpriteTransform.localRotation = TombStoneItem.itemSpriteTransformRotateOffset;
            _isKnockedBack = false;
        }
        // Outside knockback, the player body is held at the tombstone so anything following the
        // player stays on the grave.
        _player.transform.position = transform.position;
        if (_player.isLocalPlayer)
        {
            _player.PlayerController.LocalPlayerController.WatchingUpdate();
        }
        
        if (TombStoneItem.IsGrounded == false)
        {
            return;
        }

        if (TombStoneItem.IsAvailable == false)
        {
            return;
        }

        if (_isFlinching)
        {
            return;
        }

        if (_player.isLocalPlayer)
        {
            Controls.PlayerActions player = Controls.Instance.Player;
            if (player.Flinch.WasPressedThisFrame())
            {
                DoFlinch();
            }
        }

        if (Player is
            {
                isOwned: true,
                PlayerController.PlayerType: PlayerType.AI
            })
        {
            // An AI reaching this point tries a flinch on about 60% of frames.
            if (Random.value < 0.4f)
            {
                return;
            }
            Player target = PlayerManager.Players.Select(x => x.Player)
                .Where(x => x.IsDead == false)
                .OrderBy(x => Vector2.SqrMagnitude(x.transform.position - transform.position))
                .FirstOrDefault();

            if (target == null)
            {
                return;
            }
            // Living players within 3 units are close enough, so the AI hops only toward farther
            // ones.
            if (Vector2.Distance(target.transform.position, transform.position) < 3f)
            {
                return;
            }
            if (Player != null && _networkAnimator != null)
            {
                // The flag is set only when CmdFlinch's own early returns will not fire, so it
                // cannot get stuck true.
                _isFlinching = true;
            }
            Vector2 dir = (Vector2)target.transform.position - (Vector2)transform.position;
            CmdFlinch(dir);
        }
        
    }

    private void DoFlinch()
    {
        InputControl buttonControl = Controls.Instance.Player.Flinch.activeControl;
        // A gamepad face button maps to a cardinal direction and any other gamepad button sends
        // nothing. Non-gamepad input aims from the tombstone toward the mouse.
        Gamepad gamepad = (buttonControl as ButtonControl)?.device as Gamepad;
        if (gamepad != null)
        {
            if (buttonControl is ButtonControl button)
            {
                ButtonControl buttonNorth = gamepad.buttonNorth;
                ButtonControl buttonEast = gamepad.buttonEast;
                ButtonControl buttonWest = gamepad.buttonWest;
                ButtonControl buttonSouth = gamepad.buttonSouth;
                if (ReferenceEquals(button, buttonNorth))
                {
                    CmdFlinch(Vector2.up);
                    return;
                }
                if (ReferenceEquals(button, buttonEast))
                {
                    CmdFlinch(Vector2.right);
                    return;
                }
                if (ReferenceEquals(button, buttonWest))
                {
                    CmdFlinch(Vector2.left);
                    return;
                }
                if (ReferenceEquals(button, buttonSouth))
                {
                    CmdFlinch(Vector2.down);
                    return;
                }
            }
        }
        else
        {
            Vector2 dir = Define.MousePos - (Vector2)transform.position;
            if (Player != null && _networkAnimator != null)
            {
                _isFlinching = true;
            }
            CmdFlinch(dir);
        }
    }

    [Command(requiresAuthority = false)]
    private void CmdFlinch(Vector2 direction)
    {
        if (Player == null)
        {
            return;
        }

        if (_networkAnimator == null)
        {
            return;
        }

        float flinchPercent = Player.PlayerStat.FlinchPercent.Value;
        // With FlinchPercent 0.3, about 30% of flinches are strong. After 10 weak ones,
        // _flinchCount reaches 10 and the next is forced strong. A strong flinch hops 0.1–0.3
        // units by default and a weak one hops 0.1.
        if (Random.Range(0f, 1f) < flinchPercent || _flinchCount >= maxFlinchFailCount)
        {
            _flinchCount = 0;
            _networkAnimator.SetTrigger(_flinchTrigger);
            RpcFlinch(direction.normalized * Random.Range(flinchPower.x, flinchPower.y));
        }
        else
        {
            _flinchCount++;
            _networkAnimator.SetTrigger(_flinchTrigger);
            RpcFlinch(direction.normalized * 0.1f);
        }
    }
    
    [ClientRpc]
    private void RpcFlinch(Vector2 velocity)
    {
        TombStoneItem.OnTweenCancel += CancelFlinch;
        // Cancelling the previous token stops an unfinished hop so the new one replaces it.
        _flinchCancellationTokenSource?.Cancel();
        _flinchCancellationTokenSource?.Dispose();
        _flinchCancellationTokenSource = new CancellationTokenSource();
        CancellationToken ct = _flinchCancellationTokenSource.Token;
        
        Vector3 targetPos = transform.position + (Vector3)velocity;
        const float spreadJumpPower = 0.1f;
        // A zero direction normalizes to zero, so the hop has no height and OnFlinch reports
        // isSpread false.
        bool isSpread = velocity != Vector2.zero;
        float jumpPower = isSpread ? spreadJumpPower : 0f;
        OnFlinch?.Invoke(velocity, isSpread);
        transform.DOLocalJump(targetPos, jumpPower, 1, 0.5f)
            .SetEase(Ease.OutQuad)
            .OnComplete(() =>
            {
                // Finishing the hop re-enables flinch input.
                _isFlinching = false;
                return;
            })
            .WithCancellation(ct);

        
        const float pushRange = 0.7f;
        // Grounded items near the landing point are thrown 0.8 units out from the tombstone's
        // pre-hop position. The tombstone itself, airborne items, items with IgnorePush and player
        // items are skipped.
        var items = ItemManager.GetItemsInRange(targetPos, pushRange);
        foreach (Item item in items)
        {
            if (item == TombStoneItem)
            {
                continue;
            }
            if (item.IsGrounded == false)
            {
                continue;
            }
            
            if (item.IgnorePush)
            {
                continue;
            }

            if (item.isPlayerItem)
            {
                continue;
            }
            Vector3 pushDirection = (item.transform.position - transform.position).normalized;
            item.ThrowToPoint(item.transform.position + pushDirection * (pushRange + 0.1f), 0.5f, 8f, false);
        }
    }

    
    /// <summary>
    /// 전부 클라에서 실행
    /// </summary>
    private void CancelFlinch()
    {
        // Cancelling the token stops the hop tween bound by WithCancellation, so the flag is
        // cleared here instead of by OnComplete.
        _flinchCancellationTokenSource?.Cancel();
        _isFlinching = false;
    }


    public void OnSpawned()
    {
        // Help texts stay hidden until RpcInitialize shows them for the local player.
        ActiveHelpTexts(false);
    }

    private void ActiveHelpTexts(bool isActive)
    {
        foreach (TMP_Text text in helpText)
        {
            text.gameObject.SetActive(isActive);
        }
    }

    public void OnDespawned()
    {
        // Clearing the player makes Update and the eat handlers return early.
        _player = null;
    }

    private void OnCancelEat(object sender, ItemEventArgs e)
    {
        if (_player == null)
        {
            return;
        }

        if (_player.isLocalPlayer == false)
        {
            return;
        }
        
        _eatCameraCancellationTokenSource?.Cancel();
        // Removes this tombstone's zoom calculator, easing back over 0.2 seconds.
        _ = Define.CinemachineCamera.OrthographicSizeValue.RemoveCalculatorFromSource(this, duration: 0.2f);
    }

    private void OnStartEat(object sender, ItemEventArgs e)
    {
        if (_player == null)
        {
            return;
        }

        if (_player.isLocalPlayer == false)
        {
            return;
        }
        
        _eatCameraCancellationTokenSource?.Cancel();
        _eatCameraCancellationTokenSource?.Dispose();
        
        // The source is replaced before the holder checks, so OnCancelEat can always cancel the
        // latest one.
        _eatCameraCancellationTokenSource = new CancellationTokenSource();
        
        if (e.ItemHolder == null)
        {
            return;
        }

        if (e.ItemHolder.CurrentEntity is not Player holder)
        {
            return;
        }
        const float eatDuration = 3f;
        // With eatDuration 3, EatSpeed 1.5 and item EatSpeed 2, the camera eases to size 4 over 1
        // second along eatCameraCurve.
        float time = eatDuration / (holder.PlayerStat.EatSpeed.Value * e.Item.Data.Interaction.EatSpeed);
        _ = Define.CinemachineCamera.OrthographicSizeValue.AddCalculator(new LocalCalculatedValue.Calculator(this, 
            4f, 
            CalculateTypeEnum.Fix, CalculatorOrderType.Direct), 
            time)
            .SetEase(eatCameraCurve)
            .WithCancellation(_eatCameraCancellationTokenSource.Token);
        
    }

    private void OnInitialize(Player player, bool isRevive)
    {
        // Runs when the local player is initialized again. It removes the eat zoom over 1 second
        // and unsubscribes, so it runs only once.
        Define.CinemachineCamera.OrthographicSizeValue.RemoveCalculatorFromSource(this, 1f);
        player.OnPlayerInitialized -= OnInitialize;
    }

    [ClientRpc]
    private void RpcInitialize(Player player)
    {
        // Outside the Lobby scene, the local player's camera follows the player body, which Update
        // keeps on the tombstone.
        if (SceneManager.GetActiveScene().name != "Lobby")
        {
            if (player.isLocalPlayer )
            {
                Define.CinemachineCamera.SetFollow(player.transform);
            }
        }
        _player = player;
        playerNameText.SetKey("UI_TombText");
        playerNameText.SetParam(player.PlayerObjectController.ColoredUsername);
        
        // Only pure clients, where NetworkServer is inactive, raise OnTombstoneInitialized here.
        if (NetworkServer.active == false)
        {
            player.OnTombstoneInitialized?.Invoke(this);
        }
        _spriteRenderer.sprite = _tombstoneSprites[player.Id];
        ActiveHelpTexts(player.isLocalPlayer);
        
        if(_player.isLocalPlayer )
        {
            _player.OnPlayerInitialized += OnInitialize;
        }

        InitializeTombstoneTraitAsync().Forget();
        OnInitializeAsync().Forget();
    }

    private async UniTask OnInitializeAsync()
    {
        blackHole.gameObject.SetActive(true);
        // The black hole shows for 1 second. The destroy token ends the wait if this object is
        // destroyed.
        await UniTask.WaitForSeconds(1, cancellationToken: destroyCancellationToken);
        if (blackHole != null)
        {
            blackHole.gameObject.SetActive(false);
        }
    }
    private async UniTaskVoid InitializeTombstoneTraitAsync()
    {
        // Waits first for initializers to exist and then for them to finish, so the trait lookup
        // sees a populated list.
        await UniTask.WaitUntil(() => TombStoneItem.TraitInitializers.Count > 0);
        
        await TombStoneItem.WaitForTraitInitializeAsync();
        
        Trait trait = TombStoneItem.TraitInitializers.Where(x => x != null && x.Trait != null).Select(x => x.Trait).FirstOrDefault(x => x.Data.Id == _traitId);
        if (trait == null)
        {
            return;
        }
        // The icon key is built from the same per-player sprite id used for the tombstone sprite.
        trait.Icon = $"UI_TraitIcon_{TombstonePath}";
    }
    
    [Server]
    public void ServerInitialize(Player player)
    {
        // _player is set on the server directly because CmdFlinch and ReSpawn read it there.
        _player = player;

        RpcInitialize(player);
    }

    [Server]
    public void ReSpawn()
    {
        if (_player == null)
        {
            Debug.LogError($"Player is null in {nameof(Tombstone)}.{nameof(ReSpawn)}. Ensure that {nameof(ServerInitialize)} has been called before calling {nameof(ReSpawn)}.");
            return;
        }
        // The player is revived at the tombstone's position before the item is removed.
        _player.Respawn(transform.position);
        TombStoneItem.Remove();
    }
}
