/*
 * Networked vending machine that pays out an item after enough hits or after an ore slot-machine
 * session ends. Hits are counted in OnClientDamageTaken; once past the minimum count, each hit can
 * roll a jackpot or, on the server, a ranked payout that is broadcast by RPC so every peer plays
 * the slot presentation. The animator's item event calls SpawnItem, where the server picks and
 * throws the item. WorkTask then ends the busy state and either removes the machine at night or
 * restarts the ore session at a higher price. _isWorking and _isRemoved gate hits, ore sessions
 * and removal.
 */
using System;
using Cysharp.Threading.Tasks;
using Data;
using CyvaVan.Data;
using CyvaVan.Util;
using Mirror;
using UnityEngine;
using Random = UnityEngine.Random;

public class VendingMachine : NetworkBehaviour, IWithData<Data.Items.Spawn>, IUnavailable, IPoolable
{
    [SerializeField] private Sprite[] _itemSprites = Array.Empty<Sprite>();

    [SerializeField] private Transform _itemSpawnPosition;

    private readonly LazyAddressable<GameObject> _despawnEffect = "ItemSpawnEffect";

    // 자판기를 작동시킬 때 필요한 타격 횟수 (Vector2(min, max))
    [SerializeField] private Vector2 _hitCount = new Vector2(5f, 15f);

    // 잭팟 확률
    [SerializeField] private float _jackpotChance = 5f;

    // 채집 시 생성될 광석 슬롯머신
    [SerializeField] private ItemDetector.OreCollector _oreCollector;

    // 슬롯머신 연출 프레젠터
    [SerializeField] private SlotMachinePresenter slotMachinePresenter;

    // 광석 슬롯머신 시작 가격
    [SerializeField] private int _basePrice = 3;

    // 광석 슬롯머신 성공 시 가격 증가량
    [SerializeField] private int _priceIncrement = 2;

    // 광석 슬롯머신 최대 가격
    [SerializeField] private int _maxPrice = 9;

    // 이동/회수 방지용 원 콜백
    private Action _unavailableCallback;

    /// <summary>
    /// _itemAnimationTrigger is fetched from the animator's object in OnStartClient and calls
    /// SpawnItem at a point in the animation.
    /// </summary>
    [SerializeField] private CustomNetworkAnimator _animator; private ItemAnimationTrigger _itemAnimationTrigger;
    private static readonly int InteractHash = Animator.StringToHash("Interact");
    private static readonly int ItemSpawnHash = Animator.StringToHash("ItemSpawn");
    private static readonly int JackpotHash = Animator.StringToHash("Jackpot");

    private Item _item;

    /// <summary>
    /// Counted per peer from client-side damage; reset to zero after a jackpot, a successful payout
    /// roll or a respawn.
    /// </summary>
    private int _currentHitCount;
    /// <summary>
    /// Ore session price, starting at _basePrice and raised after each completed cycle up to
    /// _maxPrice.
    /// </summary>
    private int _currentPrice;

    private bool _isWorking;
    private bool _isRemoved;

    private LivingEntity _currentLivingEntity;

    public Data.Items.Spawn Data { get; set; }

    [Header("등급별 아이템 목록 (광석 삽입 시 사용)")]
    [SerializeField] private string[] _commonRankItems = Array.Empty<string>();
    [SerializeField] private string[] _epicRankItems = Array.Empty<string>();
    [SerializeField] private string[] _legendaryRankItems = Array.Empty<string>();

    // 광석 슬롯머신 종료 대기 Task (다음 루프 시작 시 await)
    private UniTask _pendingEndTask = UniTask.CompletedTask;

    private void Awake()
    {
        _item = GetComponent<Item>();
        _currentLivingEntity = GetComponent<LivingEntity>();

        // When DayCycleManager is absent, the machine is never removed by nightfall.
        if (NetworkSingleton<DayCycleManager>.IsExist)
        {
            NetworkSingleton<DayCycleManager>.Instance.OnStatusChanged += OnStatusChanged;
        }

        _currentLivingEntity.OnClientDamageTaken += OnClientDamageTaken;

        if (_oreCollector != null)
        {
            _oreCollector.OnSessionEnded += OnOreSessionEnded;
        }
    }

    private void OnDestroy()
    {
        if (_oreCollector != null)
        {
            _oreCollector.OnSessionEnded -= OnOreSessionEnded;
        }
    }

    /// <summary>
    /// Server only; the player who last fed ore is the one whose stats drive the rank roll.
    /// </summary>
    private void OnOreSessionEnded(ItemCollectSession session)
    {
        if (_isWorking || _isRemoved) return;
        if (!isServer) return;
        CollectedSpawnTrigger(_oreCollector.LastCollectedPlayer);
    }

    private void OnClientDamageTaken(AttackEvent attackEvent)
    {
        if (_isRemoved) return;
        if (_isWorking) return;
        if (attackEvent.attacker is not Player player) return;

        _currentHitCount++;
        SetInvincibleTime().Forget();

        // Alternates two clack sounds by hit parity.
        MonoSingleton<SoundManager>.Instance.PlaySound(new SoundData()
        {
            SoundEnum = _currentHitCount % 2 == 0 ? SoundEnum.VendingMachineClack1 : SoundEnum.VendingMachineClack2,
            Position = _item.itemSpriteTransform.position,
            Volume = 0.3f,
            MinDistance = 0.2f,
            MaxDistance = 8f,
            IsRandomPitch = true,
        });

        // Below the minimum hit count (x), no roll happens.
        if (_currentHitCount < _hitCount.x) return;

        // 잭팟 확정 판정
        if (player.Stat.IsLucky(player, _jackpotChance))
        {
            JackpotTrigger();
            _currentHitCount = 0;
            return;
        }

        // 타격 수 기반 동작 판정
        float chance = (_currentHitCount + 1 - _hitCount.x) / (_hitCount.y - _hitCount.x) * 100f;
        if (!player.Stat.IsLucky(player, chance)) return;

        // Only the server rolls and broadcasts the payout; every peer still resets its own count.
        if (isServer) CollectedSpawnTrigger(player);
        _currentHitCount = 0;
    }

    /// <summary>
    /// Short invincibility between hits. It is left on if the machine became busy or was removed in
    /// the meantime, since those states keep it invincible.
    /// </summary>
    private async UniTask SetInvincibleTime()
    {
        _currentLivingEntity.IsInvincible = true;
        await UniTask.WaitForSeconds(0.2f, destroyCancellationToken);
        if (_isRemoved) return;
        if (_isWorking) return;
        _currentLivingEntity.IsInvincible = false;
    }

    /// <summary>
    /// No RPC or rank is involved here; _isOreBasedSpawn stays false, so if SpawnItem runs
    /// afterwards it picks by the weighted table.
    /// </summary>
    private void JackpotTrigger()
    {
        _isWorking = true;
        _currentLivingEntity.IsInvincible = true;

        // 구매
        MonoSingleton<SoundManager>.Instance.PlaySound(new SoundData()
        {
            SoundEnum = SoundEnum.VendingMachine_Buy,
            Position = _item.itemSpriteTransform.position,
            Volume = 1f,
            MinDistance = 0.2f,
            MaxDistance = 8f,
            IsRandomPitch = true,
        });

        // 동작
        _animator.SetTrigger(InteractHash);
        _animator.SetTrigger(JackpotHash);
    }

    /// <summary>
    /// Removal at night is deferred while busy: RemoveTask returns early, and WorkTask re-checks
    /// the cycle when it finishes.
    /// </summary>
    private void OnStatusChanged(DayCycleType dayCycleType)
    {
        if (dayCycleType == DayCycleType.Night)
        {
            RemoveTask().Forget();
        }
    }

    public override void OnStartClient()
    {
        base.OnStartClient();
        // Binds SpawnItem to the animation trigger so the payout happens at a point in the
        // animation on every peer.
        _itemAnimationTrigger = _animator.GetComponent<ItemAnimationTrigger>();
        _itemAnimationTrigger.Init(SpawnItem);
        _isRemoved = false;
    }

    private void SpawnItem()
    {
        if (isLocalPlayer)
        {
            MonoSingleton<SoundManager>.Instance.PlaySound(new SoundData()
            {
                SoundEnum = SoundEnum.ButtonClick,
                Position = _item.itemSpriteTransform.position,
                Volume = 1f,
                MinDistance = 0.2f,
                MaxDistance = 8f,
                IsRandomPitch = true,
            });
        }

        if (NetworkServer.active)
        {
            Data.Items.Item currentItemData;
            // Ore payouts pick uniformly from the rank's configured list and fall back to the
            // weighted table when that list is empty; unknown ranks use the common list.
            if (_isOreBasedSpawn)
            {
                string[] rankItems = _pendingRank switch
                {
                    Rank.Common     => _commonRankItems,
                    Rank.Epic       => _epicRankItems,
                    Rank.Legendary  => _legendaryRankItems,
                    _               => _commonRankItems,
                };
                if (rankItems.Length > 0)
                {
                    currentItemData = Database.Search<Data.Items.Item>(rankItems[Random.Range(0, rankItems.Length)]);
                }
                else
                {
                    currentItemData = GetItemByRatio();
                }
            }
            else
            {
                currentItemData = GetItemByRatio();
            }
            // Cleared so a later payout without a fresh ore roll uses the weighted table.
            _isOreBasedSpawn = false;
            
            var item = currentItemData.Spawn((Vector2)_itemSpawnPosition.position, Quaternion.identity, 10f, ItemSpawnType.Drop);

            // The landing point is 2.5 units down-left of the sprite plus a random direction of
            // length 1.5, so drops scatter on a ring around that spot.
            var point = (Vector2)_item.itemSpriteTransform.position + new Vector2(-1f, -1f) * 2.5f + Random.insideUnitCircle.normalized * 1.5f;

            item.ThrowToPoint(point, 0.4f, 8f);
        }

        // Runs on every peer, including non-server ones, to end the busy state.
        WorkTask().Forget();
    }

    /// <summary>
    /// Weighted pick where Ratios[i] weighs Items[i]. For example, Ratios {1, 3} gives a total of
    /// 4; r=0 selects Items[0] and r=1..3 select Items[1]. Ratios must cover every index of Items.
    /// </summary>
    private Data.Items.Item GetItemByRatio()
    {
        var total = 0;
        for (int i = 0; i < Data.Ratios.Length; i++) total += Data.Ratios[i];

        var r = Random.Range(0, total);
        var cumulative = 0;
        string itemId = null;
        for (int i = 0; i < Data.Items.Length; i++)
        {
            cumulative += Data.Ratios[i];
            if (r < cumulative)
            {
                itemId = Data.Items[i];
                break;
            }
        }

        return Database.Search<Data.Items.Item>(itemId);
    }

    /// <summary>
    /// The rank is rolled once on the server and sent to clients so all of them show the same
    /// result.
    /// </summary>
    private void CollectedSpawnTrigger(Player triggerPlayer)
    {
        if (!isServer) return;
        var resultRank = StatSlotMachine.GetRandomRank(triggerPlayer);
        RpcCollectedSpawnTrigger(resultRank);
    }

    [ClientRpc]
    private void RpcCollectedSpawnTrigger(Rank resultRank)
    {
        CollectedSpawnTriggerAsync(resultRank).Forget();
    }

    /// <summary>
    /// Hand-off from the ore presentation to SpawnItem: both are set just before the ItemSpawn
    /// trigger and consumed there.
    /// </summary>
    private bool _isOreBasedSpawn;
    private Rank _pendingRank;

    private async UniTaskVoid CollectedSpawnTriggerAsync(Rank resultRank)
    {
        _isWorking = true;
        _currentLivingEntity.IsInvincible = true;
        _animator.SetTrigger(InteractHash);

        // 슬롯머신 연출 대기
        await slotMachinePresenter.PlayAsync(
            new SlotMachinePresenter.PresentationData
            {
                ItemSprites  = _itemSprites,
                ResultText   = null,
                RankSequence = StatSlotMachine.BuildRankSequence(resultRank),
            },
            destroyCancellationToken);

        // 퇴장 Task를 저장해두고 ItemSpawn 이벤트에서 한 박자 늦게 물건 수령
        var exitTask = slotMachinePresenter.ExitAsync(destroyCancellationToken);
        _pendingEndTask = exitTask;

        MonoSingleton<SoundManager>.Instance.PlaySound(new SoundData()
        {
            SoundEnum   = SoundEnum.VendingMachine_Buy,
            Position    = _item.itemSpriteTransform.position,
            Volume      = 1f,
            MinDistance = 0.2f,
            MaxDistance = 8f,
            IsRandomPitch = true,
        });

        // Must be set before the trigger, because the animation event that calls SpawnItem reads
        // them.
        _isOreBasedSpawn = true;
        _pendingRank = resultRank;
        _animator.SetTrigger(ItemSpawnHash);
    }

    private async UniTask WorkTask()
    {
        if (_isRemoved) return;

        // 슬롯머신 퇴장 완료 대기 (이미 완료된 경우도 정상 처리)
        var pending = _pendingEndTask;
        // Swapped for a completed task so each exit is awaited only once.
        _pendingEndTask = UniTask.CompletedTask;

        // 슬롯머신 퇴장 + 인터랙션 쿨다운(0.25s) 동시 대기
        await UniTask.WhenAll(
            pending,
            UniTask.WaitForSeconds(0.25f, destroyCancellationToken));

        _isWorking = false;
        _currentLivingEntity.IsInvincible = false;

        // Night reached during the cycle triggers the deferred removal; otherwise the server
        // restarts the ore session.
        if (NetworkSingleton<DayCycleManager>.IsExist && NetworkSingleton<DayCycleManager>.Instance.DayCycleType == DayCycleType.Night)
        {
            RemoveTask().Forget();
        }
        else if (NetworkServer.active && _oreCollector != null && !_isRemoved)
        {
            // 가격 증가 후 다음 세션 시작
            _currentPrice = Math.Min(_currentPrice + _priceIncrement, _maxPrice);
            _oreCollector.StartSession(_currentPrice);
        }
    }

    private async UniTask RemoveTask()
    {
        // Never removes mid-cycle; if it is night when the cycle ends, WorkTask calls back here.
        if (_isWorking) return;
        if (_isRemoved) return;

        _currentLivingEntity.IsInvincible = true;

        // The callback is cleared after firing so OnDespawned cannot report the same machine
        // again.
        if (NetworkServer.active)
        {
            _unavailableCallback?.Invoke();
            _unavailableCallback = null;
        }

        NetworkSingleton<EffectManager>.Instance.CreateEffect(_despawnEffect.Value, (Vector2)_item.itemSpriteTransform.position);

        if (NetworkServer.active)
        {
            // Only the server removes the item and sets _isRemoved.
            _item.Remove();
            _isRemoved = true;
        }
    }

    public void RegisterUnavailableCallback(Action callback)
    {
        _unavailableCallback = callback;
    }

    /// <summary>
    /// On pool reuse, the server resets health, hit count and price and opens the first ore session
    /// at the base price.
    /// </summary>
    public void OnSpawned()
    {
        if (NetworkServer.active)
        {
            _currentLivingEntity.IsInvincible = false;
            _currentLivingEntity.Health = _currentLivingEntity.Stat.MaxHealth.Value;
            _currentHitCount = 0;
            _currentPrice = _basePrice;
            if (_oreCollector != null)
            {
                _oreCollector.StartSession(_currentPrice);
            }
        }
    }

    /// <summary>
    /// Reports unavailability if removal has not already done so.
    /// </summary>
    public void OnDespawned()
    {
        if (NetworkServer.active)
        {
            _unavailableCallback?.Invoke();
            _unavailableCallback = null;
        }
    }
}
