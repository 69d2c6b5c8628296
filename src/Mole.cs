/*
 * Drives a boss that switches between Ground, Digging, Underground and Hand states, spawns and
 * tracks pooled holes, and changes phase as its health falls. The world bound is cut into a grid
 * of square slices so callers can pick one jittered point per cell. CmdOnAttackPlayer records item
 * holders that lift a player's item, and StickInTheGround later re-parents those holders onto
 * pooled stick parents. Groggy handling waits, watches for a phase change, then sends the boss
 * underground and restarts its attack loop. Skill selection is gated by an attack counter that the
 * skills raise or reset through SetAttackCount.
 */
using System;
using System.Collections.Generic;
using Cysharp.Threading.Tasks;
using DG.Tweening;
using DG.Tweening.Core;
using DG.Tweening.Plugins.Options;
using Mirror;
using Skills;
using UnityEngine;
using Random = UnityEngine.Random;


public class Mole : BossBase
{
    /// <summary>
    /// Counts attacks since the last reset; CheckSkillCondition compares it with _rollRockCount.
    /// </summary>
    private int _attackCount;

    public void SetAttackCount(bool raiseOrReset)
    {
        if (raiseOrReset) _attackCount++;
        else _attackCount = 0;
    }

    public int PhaseCount => _phaseInfos.Count;
    /// <summary>
    /// Phases are 1-based, so phase 1 reads element 0; a phase of 0 or one above the list count is
    /// out of range here.
    /// </summary>
    public PhaseInfo CurrentPhaserInfo => _phaseInfos[CurrentPhase - 1];

    /// <summary>
    /// Digging is only allowed when no hole is tracked; ClearHolesLocal empties the list and makes
    /// this true again.
    /// </summary>
    public bool DigAble => _holes.Count <= 0;

    public List<Hole> Holes => _holes;

    public enum MoleState
    {
        Ground = 0,
        Digging,
        Underground,
        Hand
    }

    public ItemHolderEntitySpawner ItemHolderEntitySpawner => _itemHolderEntitySpawner;

    public void SetState(MoleState state)
    {
        // Entering Underground moves the boss to the fixed point (50, 50) with 0 as the second
        // argument, then re-evaluates the phase; ApplyPhase runs while _state still holds the
        // previous state.
        if (state == MoleState.Underground)
        {
            BossMove.MoveToTarget(new Vector2(50f, 50f), 0f);
            ApplyPhase();
        }

        _state = state;
    }

    public MoleState CurrentState => _state;


    [Serializable]
    public struct PhaseInfo
    {
        public int MaxDigCount;
    }

    /// <summary>
    /// One entry per phase; its Count is the N in the phase formula used by RageCheck and
    /// ApplyPhase.
    /// </summary>
    [SerializeField] private List<PhaseInfo> _phaseInfos = new List<PhaseInfo>();

    [SerializeField] private Hole _holePrefab;
    [SerializeField] private GameObject _destroyEffectPrefab;
    [SerializeField] private GameObject _rockDestroyEffectPrefab;
    [SerializeField] private GameObject _merEGaDdingEffectPrefab;

    private MoleState _state = MoleState.Ground;

    private List<Hole> _holes = new List<Hole>();
    [SerializeField] private ItemHolderEntitySpawner _itemHolderEntitySpawner;
    private Vector2 _worldMin;
    private Bounds _worldBounds;
    private int _sliceCountX;
    private int _sliceCountY;
    private bool _isSliceInitialized;
    [SerializeField]
    private float _boundSliceSize = 1.0f;
    [SerializeField]
    private float _sliceRandomRadius = 0.3f;
    [SerializeField]
    private float _fakeShotDuration = 0.5f;
    /// <summary>
    /// Filled by CmdOnAttackPlayer and drained by StickInTheGround.
    /// </summary>
    private List<ItemHolderEntity> _pickedUpItemHolderEntities = new List<ItemHolderEntity>();
    [SerializeField] private int _rollRockCount = 2; // Roll Rock ìŠ¤í‚¬ì„ ì‚¬ìš©í•  ìˆ˜ ìˆëŠ” ìµœì†Œ ê³µê²© íšŸìˆ˜
    [SerializeField] private GameObject _fakeBulletPrefab;
    [SerializeField] private NetworkIdentity _stickHolderParentPrefab;
    public readonly int GetDownHash = Animator.StringToHash("GetDown");
    
    private static readonly int SkillSpeedHash = Animator.StringToHash("SkillSpeed");
    
    [HideInInspector]
    public Hole CurrentHole;
    
    public override void OnSpawned()
    {
        base.OnSpawned();
        // World Boundê°€ ì´ˆê¸°í™”ë˜ì—ˆì„ ê²ƒìœ¼ë¡œ ê°€ì •í•˜ê³  ì§€ì—° ì—†ì´ ë°”ë¡œ í˜¸ì¶œ
        InitializeWorldBoundSlices();
    }

    // ì§€ì •ëœ ìœ„ì¹˜ì— Hole ìƒì„± ë° ë¦¬ìŠ¤íŠ¸ ì¶”ê°€
    public Hole SpawnHole(Vector2 pos)
    {
        // Holes come from the network pool and stay in _holes until ClearHolesLocal closes them
        // and empties the list.
        var hole = NetworkPoolManager.Get<Hole>(_holePrefab, pos, Quaternion.identity);
        _holes.Add(hole);
        return hole;
    }

    // ëœë¤ Hole ë°˜í™˜, ì—†ìœ¼ë©´ ìƒˆë¡œ ìƒì„±
    public Hole GetRandomHole()
    {
        var hole = _holes.RandomPick();
        // When the pick gives null, a new hole is spawned at a random world-bound position, so
        // callers receive a hole that is also tracked.
        if (hole == null)
        {
            hole = SpawnHole(WorldBound.GetRandomPosition());
        }

        return hole;
    }

    public async void FakeShot(int count = 50)
    {
        // ê³µê²© ê°„ê²© ê³„ì‚° (ì´ ì‹œê°„ì„ ê³µê²© íšŸìˆ˜ë¡œ ë‚˜ëˆ„ê¸°)
        float delayTime = _fakeShotDuration / count;

        // í”„ë ˆì„ë³„ ì²˜ë¦¬ê°€ í•„ìš”í•œ ê²½ìš°ë¥¼ íŒë‹¨ (60fps ê¸°ì¤€ 0.0167ì´ˆ)
        float frameTime = 0.016666668f;
        
        // With the defaults, 0.5 s / 50 = 0.01 s per bullet, below one 60 fps frame, so the
        // batched path runs; 20 bullets would give 0.025 s and take the one-per-wait loop. A count
        // of 0 gives an infinite delay, takes this loop and fires nothing.
        if (delayTime < frameTime)
        {
            await FakeShotWithBatchFiring(count, delayTime);
        }
        else
        {
            for (int i = 0; i < count; i++)
            {
                // Unlike the batched path, bullets here get no 0.5 upward shift.
                Vector3 offset = Random.insideUnitCircle * 1f;
                var bullet = PoolManager.Get<GameObject>(_fakeBulletPrefab,
                    transform.position + offset,
                    Quaternion.identity);

                await UniTask.WaitForSeconds(delayTime);
            }
        }
    }

    /// <summary>
    /// í”„ë ˆì„ë³„ ë°°ì¹˜ ì‹¤í–‰ì„ í†µí•œ ì •ë°€í•œ ì‹œê°„ ì œì–´
    /// </summary>
    private async UniTask FakeShotWithBatchFiring(int totalCount, float targetDelay)
    {
        float frameTime = 0.016666668f;
        float accumulatedTime = 0f;
        int currentIndex = 0;

        while (currentIndex < totalCount)
        {
            // í˜„ì¬ í”„ë ˆì„ì—ì„œ ë°œì‚¬í•´ì•¼ í•  êµ¬ì²´ ê°œìˆ˜ ê³„ì‚°
            int bulletsToFireThisFrame = 0;
            // Bullet i is due at i * targetDelay; every bullet due by the end of this frame is
            // fired now. With delay 0.01, the first frame covers up to about 0.0167 s, so bullets
            // 0 and 1 go out together.
            float timeForThisFrame = accumulatedTime + frameTime;

            // ì‹œê°„ì— ë§ì¶° ë°œì‚¬í•  êµ¬ì²´ ìˆ˜ ê²°ì •
            while (currentIndex + bulletsToFireThisFrame < totalCount)
            {
                float timeForNextBullet = (currentIndex + bulletsToFireThisFrame) * targetDelay;
                if (timeForNextBullet > timeForThisFrame)
                    break;
                bulletsToFireThisFrame++;
            }

            // ì‹¤ì œ êµ¬ì²´ë“¤ ë°œì‚¬
            for (int i = 0; i < bulletsToFireThisFrame; i++)
            {
                if (currentIndex < totalCount)
                {
                    Vector3 offset = Random.insideUnitCircle * 1f;
                    offset.y += 0.5f;
                    var bullet = PoolManager.Get<GameObject>(_fakeBulletPrefab,
                        transform.position + offset,
                        Quaternion.identity);
                    
                    currentIndex++;
                }
            }
            
            accumulatedTime += frameTime;

            // ë‹¤ìŒ í”„ë ˆì„ê¹Œì§€ ëŒ€ê¸°
            if (currentIndex < totalCount)
            {
                // The wait is tied to this object's destruction token, so destroying the boss
                // stops the remaining frames.
                await UniTask.WaitForSeconds(frameTime, cancellationToken: this.GetCancellationTokenOnDestroy());
            }
        }
    }

    // ì§€ì •ëœ Hole ì œì™¸ ëª¨ë“  Hole ì œê±°
    public void CleanUpHoles(Hole exclusionHole = null)
    {
        // Holes stay in _holes here; only their rocks are cleared, unlike ClearHolesLocal which
        // closes and removes them.
        foreach (var hole in _holes)
        {
            if (hole == exclusionHole)
                continue;

            hole.ClearRock();
            RpcRockDestroyEffect(hole.transform.position, false);
        }
    }

    protected override void Awake()
    {
        base.Awake();
        // Damage is filtered by OnTakeDamage before it is applied, and item hits go to
        // OnTakeDamageByItem.
        CurrentEntity.TakeDamagePreProcessor.AddPreProcessor(OnTakeDamage, true);
        CurrentEntity.OnTakeDamageByItemEvent += OnTakeDamageByItem;
    }

    /// <summary>
    /// ì›”ë“œ ë°”ìš´ë“œë¥¼ ìŠ¬ë¼ì´ìŠ¤ë¡œ ë¶„í• í•˜ì—¬ ì´ˆê¸°í™”í•©ë‹ˆë‹¤.
    /// </summary>
    private void InitializeWorldBoundSlices()
    {
        // Without a collider the grid stays uninitialized and the slice methods fall back to
        // WorldBound.GetRandomPosition or an empty list.
        if (WorldBound.Collider2D == null)
        {
            Debug.LogWarning("WorldBound.Collider2D is null, cannot initialize slices");
            _isSliceInitialized = false;
            return;
        }

        try
        {
            _worldBounds = WorldBound.Collider2D.bounds;
            _worldMin = _worldBounds.min;

            // ê³ ì •ëœ í¬ê¸°ë¡œ ìŠ¬ë¼ì´ìŠ¤ ìˆ˜ ê³„ì‚°
            _sliceCountX = Mathf.CeilToInt(_worldBounds.size.x / _boundSliceSize);
            // Ceiling rounding covers a partial last row or column: a 10.5 x 6 bound with slice
            // size 1 gives an 11 x 6 grid whose last column extends past the bound.
            _sliceCountY = Mathf.CeilToInt(_worldBounds.size.y / _boundSliceSize);

            _isSliceInitialized = true;

            Debug.Log($"World slices initialized: {_sliceCountX}x{_sliceCountY} slices, slice size: {_boundSliceSize}");
        }
        catch (System.Exception ex)
        {
            Debug.LogWarning($"Failed to initialize world bound slices: {ex.Message}");
            _isSliceInitialized = false;
        }
    }

    /// <summary>
    /// íŠ¹ì • ìŠ¬ë¼ì´ìŠ¤ì˜ ì¤‘ì‹¬ ìœ„ì¹˜ë¥¼ ë°˜í™˜í•©ë‹ˆë‹¤.
    /// </summary>
    public Vector2 GetSliceCenter(int sliceX, int sliceY)
    {
        // No range check is made; with _worldMin (-5, -3) and size 1, slice (0, 0) is centred at
        // (-4.5, -2.5).
        float x = _worldMin.x + (sliceX + 0.5f) * _boundSliceSize;
        float y = _worldMin.y + (sliceY + 0.5f) * _boundSliceSize;
        return new Vector2(x, y);
    }

    /// <summary>
    /// ì›”ë“œ ìœ„ì¹˜ë¥¼ ìŠ¬ë¼ì´ìŠ¤ ì¸ë±ìŠ¤ë¡œ ë³€í™˜í•©ë‹ˆë‹¤.
    /// </summary>
    public Vector2Int WorldToSliceIndex(Vector2 worldPos)
    {
        Vector2 relativePos = worldPos - _worldMin;
        // Positions outside the bound are clamped to the nearest edge cell, so a point left of
        // _worldMin maps to column 0.
        int sliceX = Mathf.Clamp(Mathf.FloorToInt(relativePos.x / _boundSliceSize), 0, _sliceCountX - 1);
        int sliceY = Mathf.Clamp(Mathf.FloorToInt(relativePos.y / _boundSliceSize), 0, _sliceCountY - 1);
        return new Vector2Int(sliceX, sliceY);
    }

    /// <summary>
    /// ìŠ¬ë¼ì´ìŠ¤ ì¤‘ì‹¬ì—ì„œ ëœë¤ ìœ„ì¹˜ë¥¼ ìƒì„±í•©ë‹ˆë‹¤. (ìŠ¬ë¼ì´ìŠ¤ í¬ê¸°ì˜ Percentageë§Œí¼ ë²—ì–´ë‚¨ í—ˆìš©)
    /// </summary>
    public Vector2 GetRandomPositionInSlice(int sliceX, int sliceY)
    {
        if (!_isSliceInitialized)
        {
            return WorldBound.GetRandomPosition();
        }

        Vector2 centerPos = GetSliceCenter(sliceX, sliceY);

        if (_sliceRandomRadius <= 0f)
        {
            return centerPos;
        }

        // ìŠ¬ë¼ì´ìŠ¤ í¬ê¸°ì˜ Percentageë§Œí¼ ë²—ì–´ë‚  ìˆ˜ ìˆë„ë¡ ê³„ì‚°
        float sliceSize = _boundSliceSize;
        // With the defaults, 1 * 0.5 * 0.3 = 0.15, so points land within 0.15 units of the cell
        // centre.
        float maxOffsetDistance = (sliceSize * 0.5f) * _sliceRandomRadius; // Percentage ê°’ì—ì„œ ìµœëŒ€ ê±°ë¦¬ ê³„ì‚°

        // ì¤‘ì‹¬ì—ì„œ ëœë¤ ì˜¤í”„ì…‹ (ìŠ¬ë¼ì´ìŠ¤ ê²½ê³„ë¥¼ ë²—ì–´ë‚  ìˆ˜ ìˆë„ë¡)
        Vector2 randomOffset = Random.insideUnitCircle * maxOffsetDistance;
        
        return centerPos + randomOffset;
    }

    /// <summary>
    /// ëª¨ë“  ìŠ¬ë¼ì´ìŠ¤ì—ì„œ ëœë¤ í¬ì§€ì…˜ì„ ë°˜í™˜í•©ë‹ˆë‹¤.
    /// </summary>
    public List<Vector2> GetRandomPositionsFromAllSlices()
    {
        List<Vector2> positions = new List<Vector2>();

        if (!_isSliceInitialized)
        {
            return positions;
        }

        // Yields sliceCountX * sliceCountY points, column by column, one per cell.
        for (int x = 0; x < _sliceCountX; x++)
        {
            for (int y = 0; y < _sliceCountY; y++)
            {
                Vector2 pos = GetRandomPositionInSlice(x, y);
                positions.Add(pos);
            }
        }

        return positions;
    }

    /// <summary>
    /// ìŠ¬ë¼ì´ìŠ¤ê°€ ì´ˆê¸°í™”ë˜ì—ˆëŠ”ì§€ í™•ì¸
    /// </summary>
    public bool IsSliceInitialized => _isSliceInitialized;

    public override void OnDespawned()
    {
        base.OnDespawned();
        // Despawning closes and forgets every tracked hole so a reused pooled instance starts with
        // none.
        ClearHolesLocal();
    }

    // ì•„ì´í…œì— ì˜í•´ í”¼ê²© ì‹œ ì²˜ë¦¬
    private void OnTakeDamageByItem(AttackEvent attackEvent, Item item)
    {
        // Only a boss on the ground reacts; a rock item hit is consumed and triggers GoGoGroggy.
        if (_state != MoleState.Ground) return;

        if (item.Data.Id == "Item_Rock")
        {
            item.Remove();
            GoGoGroggy();
        }
    }

    // í”¼í•´ ì‚¬ì „ ì²˜ë¦¬
    private void OnTakeDamage(AttackEvent attackEvent)
    {
        // Attacks are flagged not processable while Digging or Underground; Ground and Hand let
        // them through unchanged.
        if (_state == MoleState.Digging || _state == MoleState.Underground)
        {
            attackEvent.isProcessable = false;
        }
    }

    [Command(requiresAuthority = false)]
    public void CmdOnAttackPlayer(Player player)
    {
        // Runs on the server for any client; it stops if the player is dead, no spawner or free
        // holder exists, or the player's item is already held.
        if (player.IsDead) return;
        if (this.ItemHolderEntitySpawner == null) return;

        // ì•„ì´í…œ í™€ë”ë¥¼ ì–»ê¸°
        var itemHolder = this.ItemHolderEntitySpawner.GetHolder();
        if (itemHolder == null) return;

        if (player.Item.IsHeld) return;

        // ë“¤ì–´ì˜¬ë ¤ì„œ ê°€ì ¸ê°ˆê±°ì„, ë†“ìœ¼ë©´ ì•ˆë¨, ì¤‘ìš”
        itemHolder.ItemHolder.NetworkfixHoldingItem = true;
        itemHolder.ItemHolderController.PickUpItem(player.Item);
        _pickedUpItemHolderEntities.Add(itemHolder);
        //íšŒìˆ˜ëŠ” ë”°ë¡œ ì½”ë“œ ì—†ìŒ ì¼ì •ì‹œê°„ì´ íë¥´ë©´ EnityëŠ” ì•Œì•„ì„œ í’€ì— ì§‘ì–´ ë„£ì–´ì„œ íšŒìˆ˜ë¨
    }

    public void StickInTheGround()
    {
        foreach (var holdItemHolderEntitie in _pickedUpItemHolderEntities)
        {
            // ğŸ”§ ìˆ˜ì •: ì¡°ê±´ë¬¸ ì¶”ê°€í•˜ì—¬ ì•„ì´í…œì´ ì‹¤ì œë¡œ ë“¤ë ¤ìˆëŠ”ì§€ í™•ì¸
            if (!this.ItemHolderEntitySpawner.GetHoldingItemHolderEntities.Contains(holdItemHolderEntitie))
                continue;

            var stickHolderParent =
                NetworkPoolManager.Get<NetworkIdentity>(_stickHolderParentPrefab, transform.position,
                    Quaternion.identity);

            holdItemHolderEntitie.RpcChangeHoldParentsParent(stickHolderParent);

            // Each handler captures its own holder and stick parent; on escape the server restores
            // the original parent and then releases the stick parent.
            holdItemHolderEntitie.OnEscapeEventOnce += entit =>
            {
                if (!NetworkServer.active) return;

                // ğŸ”§ ìˆ˜ì •: ì›ë˜ ë¶€ëª¨ë¡œ í™•ì‹¤íˆ ë³µì› (í’€ ë°˜í™˜ ì „ì—)
                holdItemHolderEntitie.RpcChangeParentToOriginal();

                // stickHolderParent ì‚­ì œ
                RpcDeleteStickHolderParent(stickHolderParent);
            };
        }

        _pickedUpItemHolderEntities.Clear();
    }

    [ClientRpc]
    private void RpcDeleteStickHolderParent(NetworkIdentity stickHolderParent)
    {
        // Release only happens in a process where the server is active and this RPC is received.
        if (NetworkServer.active && stickHolderParent != null)
            NetworkPoolManager.Release(stickHolderParent);
    }

    protected override async UniTask GroggyWait(float groggyTime)
    {
        var groggyStart = Time.time;
        // Polls once per frame until the groggy time passes or the token is cancelled; a pending
        // phase change applies the phase and ends the wait early.
        while (Time.time - groggyStart < groggyTime && !GroggyCancellationTokenSource.IsCancellationRequested)
        {
            await UniTask.Yield(GroggyCancellationTokenSource.Token);
            if (RageCheck())
            {
                ApplyPhase();
                break;
            }
        }
    }

    public override async UniTask GoGroggy()
    {
        OnGroggy();
        CreateGroggyEffect();
        await GroggyWait(GroggyTime);
        OnGroggyEnd();
        
        // ì½”ìŠ¤íŠ¸ ë³´ì™„ì„ ìœ„í•´ ì¶”ê°€ë¨ ì¢€ì´ë¼ë„ ì •ì‹  ë”°ë¡œ ì—†ì£ ?
        BossAnimator.SetTrigger(GetDownHash);
        // A fixed 311 ms cancellable delay separates the get-down trigger from the move
        // underground.
        await UniTask.Delay(311, cancellationToken: GroggyCancellationTokenSource.Token);

        // Going underground also re-applies the phase, then the current hole is released before
        // attacks and movement restart.
        SetState(MoleState.Underground);
        if (CurrentHole != null) CurrentHole.IsUsing = false;

        AttackLoopStart();
        WhenMove();
    }

    public void CreateGroggyEffect(bool isDding = true)
    {
        // The default shows both the extra effect and the rock-destroy effect at the boss
        // position.
        RpcRockDestroyEffect(this.transform.position, isDding);
    }

    protected override void OnGroggyEnd()
    {
        MonsterStateController.RemoveStateCondition(MonsterState.Groggy);
        
        RpcRemoveGroggyEffect();
        BossAnimator.SetBool(GroggyHash, false);
    }

    [ClientRpc]
    public void RpcRockDestroyEffect(Vector2 pos, bool isDding)
    {
        if (isDding)
            NetworkSingleton<EffectManager>.Instance.CreateEffect(_merEGaDdingEffectPrefab, pos, Vector2.zero);

        NetworkSingleton<EffectManager>.Instance.CreateEffect(_rockDestroyEffectPrefab, pos, Vector2.zero);
    }

    private bool RageCheck()
    {
        // Phase = 1 + N - ceil(health / (max / N)). With N = 3 and max 300: health 300 gives 1,
        // 200 gives 2, 100 gives 3, and 0 gives 4.
        var result = 1 + PhaseCount - Mathf.CeilToInt(CurrentEntity.Health / (CurrentEntity.Stat.MaxHealth.Value / PhaseCount));
        return result != CurrentPhase;
    }

    public void ApplyPhase()
    {
        int prev = Phase;
        // Same formula as RageCheck, compared here against Phase; a change also closes every open
        // hole.
        int newPhase = 1 + PhaseCount - Mathf.CeilToInt(CurrentEntity.Health / (CurrentEntity.Stat.MaxHealth.Value / PhaseCount));
        if (prev != newPhase)
        {
            Phase = newPhase;
            ClearHoles();
        }
    }

    // ë‹«íˆì§€ ì•Šì€ ëª¨ë“  Hole íŒŒê´´
    private void ClearHoles()
    {
        ClearHolesLocal();
    }

    private void ClearHolesLocal()
    {
        foreach (var hole in _holes)
        {
            hole.Close();
            RpcClearHoleEffect(hole.transform.position);
        }

        _holes.Clear();
    }

    [ClientRpc]
    private void RpcClearHoleEffect(Vector2 pos)
    {
        NetworkSingleton<EffectManager>.Instance.CreateEffect(_destroyEffectPrefab, pos, Vector2.zero);
    }

    public void SetAttackAnimationSpeed(float speed)
    {
        BossAnimator.SetFloat(SkillSpeedHash, speed);
    }


    protected override bool CheckSkillCondition(BossSkillHolder skillHolder, Entity target, bool ignoreTargetRange = false)
    {
        // Once the counter reaches _rollRockCount (default 2), SlashUp skills are refused unless
        // they are also RollRock, and RollRock gets its ChanceBuff; below that, RollRock's buff is
        // switched off.
        if (skillHolder is BossSkill_SlashUp && skillHolder is not BossSkill_RollRock)
        {
            if (_attackCount >= _rollRockCount)
                return false;
        }

        if (skillHolder is BossSkill_RollRock rockSkill)
        {
            rockSkill.ChanceBuff = _attackCount >= _rollRockCount;
        }

        return base.CheckSkillCondition(skillHolder, target, ignoreTargetRange);
    }

    protected override void OnSkillEnd(BossSkillHolder bossSkillHolder)
    {
        base.OnSkillEnd(bossSkillHolder);

        // Any speed set for a skill through SetAttackAnimationSpeed is reset to normal when that
        // skill ends.
        SetAttackAnimationSpeed(1f);
    }
}
