/*
 * A pooled, networked experience pickup whose server decides who collects it while every client
 * plays the motion. RpcInitialize picks a sprite and an exp amount by rank, then RpcPopExp or Push
 * runs PopTo, a jump tween that marks the mote available when it lands. The server's Update then
 * finds players in earn range and calls CollectToPlayer, which locks the mote and sends
 * RpcCollectToPlayer. CollectToPlayerAsync then pulls the mote back, chases the player, and on the
 * server grants exp and releases it to the pool. _isAvailable and _isBeingCollected gate each
 * step, and one cancellation source is replaced per collection and dropped on despawn.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using Cysharp.Threading.Tasks;
using DG.Tweening;
using Helpers;
using LitMotion;
using LitMotion.Extensions;
using Localization;
using Mirror;
using OptionManager;
using SkillModule;
using Stigma;
using Stigma.Implementation;
using UnbalancedLicense.Content;
using UnityEngine;
using UnityEngine.Pool;
using UnityEngine.Rendering;
using ZLinq;

public class ExpMote : NetworkBehaviour, IPoolable, IPoolSpawn, IPoolDespawn
{
    /// <summary>
    /// Both lookups in RpcInitialize take the first entry whose Rank matches, so later entries with
    /// the same rank are never used.
    /// </summary>
    [SerializeField]
    private ExpSprite[] _expSprites;
    private SpriteRenderer _spriteRenderer;
    /// <summary>
    /// Found in the children on first access and cached after that.
    /// </summary>
    private SpriteRenderer SpriteRenderer => _spriteRenderer ?? (_spriteRenderer = GetComponentInChildren<SpriteRenderer>());

    /// <summary>
    /// Cancels the sprite-order wait and the collection motion. It is cancelled and replaced at the
    /// start of each collection, and set to null on despawn.
    /// </summary>
    private CancellationTokenSource _cancellationTokenSource = new CancellationTokenSource();
    /// <summary>
    /// False from spawn until a pop jump lands. The server refuses Push and collection while it is
    /// false.
    /// </summary>
    private bool _isAvailable;
    public bool IsAvailable => _isAvailable;

    /// <summary>
    /// Set by OnStartClient and cleared by OnSpawned; the server's Update ignores the mote until it
    /// is true.
    /// </summary>
    public bool IsConnected;

    private int _expAmount;
    private Player _dropper;

    private bool _isBeingCollected;

    [ClientRpc]
    public void RpcInitialize(Data.ABCRank rank, Player droppedBy)
    {
        // Any rank ordered after O is mapped to S before the sprite lookup.
        if (rank > Data.ABCRank.O)
        {
            rank = Data.ABCRank.S;
        }

        ExpSprite expSprite = _expSprites.AsValueEnumerable().First(x => x.Rank == rank);
        // The index range comes from this rank's sprite count. The int overload of Random.Range
        // excludes its upper bound.
        Sprite sprite = expSprite.Sprites[UnityEngine.Random.Range(0, expSprite.Sprites.Length)];
        if (SpriteRenderer)
        {
             SpriteRenderer.sprite = sprite;
             SpriteRenderer.enabled = true;
        }

        _expAmount = _expSprites.AsValueEnumerable().First(x => x.Rank == rank).ExpAmount;
        _dropper = droppedBy;
    }

    [Server]
    public void Push(Vector2 targetPosition)
    {
        if (!NetworkServer.active)
        {
            Debug.LogWarning("[Server] function 'System.Void ExpMote::Push(UnityEngine.Vector2)' called when server was not active");
            return;
        }

        // Clearing _isAvailable before the RPC blocks a second push until this jump's tween
        // completes.
        if (!_isAvailable || _isBeingCollected)
        {
            return;
        }

        _isAvailable = false;
        RpcPush(targetPosition);
    }

    [ClientRpc]
    private void RpcPush(Vector2 targetPosition)
    {
        PopTo(targetPosition);
    }

    private void PopTo(Vector2 position)
    {
        Vector2 targetPosition = position;
        // Duration grows with distance: at 5 units it is 0.02 * 5 + 0.28 = 0.38 s. Jump height is
        // random per client, between 0.6 and 0.8.
        float jumpPower = UnityEngine.Random.Range(0.6f, 0.8f);
        float distance = Vector2.Distance(targetPosition, transform.position);
        float duration = 0.02f * distance + 0.28f;
        transform.DORotate(new Vector3(0, 0, 360), duration, RotateMode.FastBeyond360).SetEase(DG.Tweening.Ease.Linear);

        if (NetworkSingleton<StigmaHolder>.IsExist)
        {
            if (NetworkSingleton<StigmaHolder>.Instance.IsApplied<BurningEvent>())
            {
                // With BurningEvent applied the height range becomes 1.8 to 2.4.
                jumpPower *= 3;
            }
        }

        // Not awaited: the sprite draws above others for the first half of the jump while the
        // tween starts.
        SpriteOrderAsync(duration / 2);

        transform.DOJump(targetPosition, jumpPower, 1, duration).SetEase(DG.Tweening.Ease.Linear).OnComplete(() =>
        {
            // Landing makes the mote collectable again. The server then broadcasts its final
            // position so clients that are not the host snap to it.
            _isAvailable = true;
            SpriteRenderer.sortingOrder = 0;

            if (isServer)
            {
                RpcSyncPosition(transform.position);
            }
        });
    }

    private async void SpriteOrderAsync(float duration)
    {
        if (!SpriteRenderer)
        {
            return;
        }

        SpriteRenderer.sortingOrder = 1;
        // After despawn the source is null, so this wait falls back to the default token and
        // cannot be cancelled.
        await UniTask.WaitForSeconds(duration, cancellationToken: _cancellationTokenSource?.Token ?? default);
        // The renderer may have been destroyed during the wait.
        if (!SpriteRenderer)
        {
            return;
        }

        SpriteRenderer.sortingOrder = 0;
    }

    [ClientRpc]
    private void RpcSyncPosition(Vector3 position)
    {
        // The host already holds the server's position, so only clients without an active server
        // apply it.
        if (!NetworkServer.active)
        {
            transform.position = position;
        }
    }

    void Update()
    {
        if (!NetworkServer.active)
        {
            return;
        }

        if (!_isAvailable || _isBeingCollected)
        {
            return;
        }

        if (!IsConnected)
        {
            return;
        }

        // The list comes from a pool and returns to it when the method exits.
        using var pooledList = ListPool<Player>.Get(out List<Player> availablePlayers);
        foreach (Player player in EntitySearcher.Players)
        {
            float sqrDistance = Vector2.SqrMagnitude((Vector2)player.Center.position - (Vector2)transform.position);
            // Squared distances avoid a square root. With an earn range of 2 the limit is 4, so a
            // player at distance 1.5 (2.25) qualifies. Players whose stats are not initialized are
            // skipped.
            if (!player.PlayerStat.IsInitialized() || sqrDistance >= player.PlayerStat.ExpEarnRange.Value * player.PlayerStat.ExpEarnRange.Value)
            {
                continue;
            }

            availablePlayers.Add(player);
        }

        if (availablePlayers.Count == 0)
        {
            return;
        }

        // The player who dropped the mote wins whenever they are in range, even if another player
        // is closer.
        if (availablePlayers.Contains(_dropper))
        {
            CollectToPlayer(_dropper);
            return;
        }

        // Otherwise the closest player in range is chosen.
        Player target = availablePlayers.OrderBy(x => Vector2.SqrMagnitude((Vector2)x.Center.position - (Vector2)transform.position)).First();
        CollectToPlayer(target);
    }

    [Server]
    private void CollectToPlayer(Player player)
    {
        if (!NetworkServer.active)
        {
            Debug.LogWarning("[Server] function 'System.Void ExpMote::CollectToPlayer(Player)' called when server was not active");
            return;
        }

        // Stops a second collection once one has started.
        if (!_isAvailable || _isBeingCollected)
        {
            return;
        }

        _isAvailable = false;
        _isBeingCollected = true;
        
        // Sent before the collection RPC so clients start the motion from the server's position.
        RpcSyncPosition(transform.position);
        RpcCollectToPlayer(player);
    }

    [ClientRpc]
    private void RpcCollectToPlayer(Player player)
    {
        // Clients set the flag themselves, because the server only sets it on its own instance.
        _isBeingCollected = true;
        CollectToPlayerAsync(player).Forget();
    }

    private async UniTask CollectToPlayerAsync(Player player)
    {
        // Stops any pending sprite-order wait from the pop, and gives this collection a fresh
        // token.
        _cancellationTokenSource?.Cancel();
        _cancellationTokenSource = new CancellationTokenSource();
        
        if (player == null)
        {
            if (isServer)
            {
                NetworkPoolManager.Release(this);
            }

            return;
        }

        Vector2 dir = ((Vector2)player.Center.position - (Vector2)transform.position).normalized;
        // A 0.2 s pull-back of 0.75 units away from the player comes before the chase.
        Vector2 target = (Vector2)transform.position - dir * 0.75f;

        await LMotion.Create((Vector2)transform.position, target, 0.2f)
            .WithEase(LitMotion.Ease.OutQuad)
            .BindToPositionXY(transform)
            .AddTo(transform)
            .ToUniTask(_cancellationTokenSource.Token);
        
        // Speed starts at 0 and grows by 15 per second, so after 1 s of chasing the mote moves
        // about 15 units per second.
        float followSpeed = 0;
        float increaseSpeed = 15f;
        float startTime = Time.time;
        float maxCollectionTime = 3f;
        
        // The chase ends when the player is gone, when 3 s have passed, or when the squared
        // distance falls to the larger of 0.2 and this frame's step length.
        while (player != null && Vector2.SqrMagnitude((Vector2)transform.position - player.CenterPos) > Mathf.Max(0.2f, followSpeed * Time.deltaTime) && Time.time - startTime < maxCollectionTime)
        {
            Vector2 targetPos = player.CenterPos;
            Vector2 currentPos = transform.position;
            Vector2 direction = (targetPos - currentPos).normalized;
            Vector2 newPos = currentPos + direction * (followSpeed * Time.deltaTime);
            transform.position = newPos;
            
            followSpeed += increaseSpeed * Time.deltaTime;
            await UniTask.Yield(_cancellationTokenSource.Token);
        }

        // If the player is gone or time ran out, no exp is granted and only the server releases
        // the mote.
        if (player == null || Time.time - startTime >= maxCollectionTime)
        {
            if (isServer)
            {
                NetworkPoolManager.Release(this);
            }
            
            return;
        }

        // The sound plays only on the client that owns the collecting player.
        if (player.isLocalPlayer)
        {
            SoundManager.Instance.PlaySound(new SoundData()
            {
                SoundEnum = SoundEnum.ExpEarn,
                Volume = 0.1f,
                MinDistance = 0.2f,
                MaxDistance = 4f,
                Position = player.CenterPos
            });
        }

        // Only the server grants exp and releases the mote, so it is counted once.
        if (!isServer)
        {
            return;
        }

        player.TakeExp(_expAmount);
        NetworkPoolManager.Release(this);
    }

    public void OnSpawned()
    {
        _isAvailable = false;
        IsConnected = false;
        _isBeingCollected = false;
        NetworkSingleton<ExpManager>.Instance.OnExpClear -= OnExpClear;
        // Removing the handler first stops repeated spawns from the pool from registering it
        // twice.
        NetworkSingleton<ExpManager>.Instance.OnExpClear += OnExpClear;
    }

    public void OnDespawned()
    {
        _isAvailable = false;
        if (NetworkSingleton<ExpManager>.IsExist)
        {
            NetworkSingleton<ExpManager>.Instance.OnExpClear -= OnExpClear;
        }

        // The renderer stays hidden until the next RpcInitialize enables it.
        SpriteRenderer.enabled = false;
        _cancellationTokenSource?.Cancel();
        _cancellationTokenSource = null;
    }

    private void OnDestroy()
    {
        if (NetworkSingleton<ExpManager>.IsExist)
        {
            NetworkSingleton<ExpManager>.Instance.OnExpClear -= OnExpClear;
        }
    }

    public override void OnStartClient()
    {
        base.OnStartClient();
        IsConnected = true;
    }
    /// <summary>
    /// Whenever ExpManager raises OnExpClear, every subscribed mote returns itself to the pool.
    /// </summary>
    private void OnExpClear()
    {
        NetworkPoolManager.Release(this);
    }

    [ClientRpc]
    public void RpcPopExp(Vector3 position, Vector2 landingPosition)
    {
        // Places the mote at the drop point before the jump, so the tween starts there on every
        // client.
        transform.position = position;
        PopTo(landingPosition);
    }

    /// <summary>
    /// Contains exactly the motes that are currently enabled; OnEnable and OnDisable keep it up to
    /// date.
    /// </summary>
    public static readonly HashSet<ExpMote> AvailableExpMotes = new HashSet<ExpMote>();

    void OnEnable()
    {
        AvailableExpMotes.Add(this);
    }

    void OnDisable()
    {
        AvailableExpMotes.Remove(this);
    }
}
