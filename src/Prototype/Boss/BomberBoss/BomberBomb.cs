/*
 * Runs a pooled, networked bomb on a tile map for a bomber boss fight: once it lands, the server
 * waits until its cell holds no pillar and then ignites it on every client. Ignition locks the
 * bomb to its cell, plays the fuse sound and animation, and flashes a warning wave along the four
 * axes. The explosion callback registered in OnSpawned spreads flames and particles, deals damage
 * on the server, breaks destructible pillars and returns the bomb to the network pool. Explosion
 * damage from other bombs sets off chain ignitions, and the hold handlers make the holder's arc
 * attacks damage the bomb. A static set tracks every bomb started on this client.
 */
namespace Prototype.Boss.BomberBoss
{
    using System.Collections.Generic;
    using System.Threading;
    using Attacks;
    using Cysharp.Threading.Tasks;
    using DamageNumbersPro;
    using CyvaVan.Util.Preset;
    using Mirror;
    using UnityEngine;
    using UnityEngine.Pool;

    public class BomberBomb : ItemEventBehaviour, IPoolable
    {
        /// <summary>
        /// Filled in OnStartClient and emptied in both OnStopClient and OnDestroy, so the set holds
        /// only bombs that are live on this client.
        /// </summary>
        private static readonly HashSet<BomberBomb> InternalActiveBomberBombs = new HashSet<BomberBomb>();
        public static IEnumerable<BomberBomb>       ActiveBomberBombs => InternalActiveBomberBombs;

        private static readonly int IgniteHash = Animator.StringToHash("BombTrigger");
        
        [SerializeField] private SoundEnum bombSound = SoundEnum.BombIgnite;
        [SerializeField] private float     damageMultiplier = 1f;
        [SerializeField] private int       explosionRange = 3;
        [SerializeField] private ParticleSystem bombExplodeEffectPrefab;
        [SerializeField] private ParticleSystem cellExplodeEffectPrefab;
        [SerializeField] private SpriteRenderer warningPrefab;
        [SerializeField] private GameObject     explosionEffectPrefab;
        private                  Animator       _animator;
        private                  ItemAnimationTrigger _itemAnimationTrigger;
        private                  CustomNetworkAnimator _networkAnimator;
        private readonly         List<SpriteRenderer> _spawnedWarnings = new();
        /// <summary>
        /// Replaced by StartTimer with a source linked to destroyCancellationToken, and cancelled
        /// and nulled by StopTimer, RpcExplosion and OnDestroy.
        /// </summary>
        private                  CancellationTokenSource _removeCancelToken = new();
        
        /// <summary>
        /// Set only by RpcTriggerBomb and cleared on enable, on despawn and when a player picks the
        /// bomb up; it stops a second ignition.
        /// </summary>
        private bool     _isTriggered;
        /// <summary>
        /// Guards RpcExplosion and TryTriggerBomb so that a bomb which has already blown up cannot
        /// explode or chain again before it is reused.
        /// </summary>
        private bool     _isExploded;
        private LivingEntity _currentEntity;
        private Player _player;
        private Entity _attacker;
        
        private CancellationTokenSource _warningCancelToken;
        
        /// <summary>
        /// The cell captured at ignition; while set, Update pins the bomb to it instead of
        /// recomputing the cell from the transform.
        /// </summary>
        private   Vector2Int?                 _fixedPosition;
        private   CancellationTokenRegistration _mapDestroyRegistration;
        private   BomberMap                   Map                   { get; set; }
        public Vector2Int                     CurrentMapPosition => this.Map.GetMapPosition(transform.position);
        private readonly List<LineRenderer> _activeLineRenderers = new();
        protected override void Awake()
        {
            base.Awake();
            _animator = GetComponentInChildren<Animator>();
            _networkAnimator = _animator.GetComponent<CustomNetworkAnimator>();
            _itemAnimationTrigger = _animator.GetComponent<ItemAnimationTrigger>();
            _currentEntity = GetComponent<LivingEntity>();
            _currentEntity.OnClientDamageTaken += OnClientDamageTaken;
            // Registers IgnoreExplosion as a pre-processor that runs on every damage event this
            // entity takes.
            _currentEntity.TakeDamagePreProcessor.AddPreProcessor(IgnoreExplosion, true);
        }

        private void IgnoreExplosion(AttackEvent attackEvent)
        {
            // Marks the event processable only when its damage type carries the Explosion flag,
            // and not processable for any other type.
            attackEvent.isProcessable = attackEvent.damageType.HasAnyFlag(DamageType.Explosion);
        }

        public override void OnStartClient()
        {
            base.OnStartClient();
            InternalActiveBomberBombs.Add(this);
            _fixedPosition = null;
            // Every start on a client clears any fixed cell left over from a previous use of this
            // pooled instance.
            _currentEntity.IsHide.Active(this);
        }

        public override void OnStopClient()
        {
            base.OnStopClient();
            InternalActiveBomberBombs.Remove(this);
        }

        private void OnDestroy()
        {
            // Cancels and disposes both token sources and returns the pooled warnings and lines,
            // so a destroyed bomb leaves no pending tasks or pool objects behind.
            _removeCancelToken?.Cancel();
            _removeCancelToken?.Dispose();
            _removeCancelToken = null;
            _warningCancelToken?.Cancel();
            _warningCancelToken?.Dispose();
            _warningCancelToken = null;
            ClearWarnings();
            ClearLineRenderers();
            InternalActiveBomberBombs.Remove(this);
        }

        private void OnClientDamageTaken(AttackEvent attackEvent)
        {
            // Server에게서만 적용되도록
            if (NetworkServer.active == false)
            {
                return;
            }
            
            // Records the attacker even when the bomb is airborne, so a later ignition still
            // credits whoever last hit it.
            if (attackEvent.attacker is LivingEntity entity)
            {
                _attacker = entity;
            }

            // An airborne or held bomb only remembers the hit; chaining starts only once it is on
            // the ground.
            if (Item.IsGrounded == false)
            {
                return;
            }
            
            // == 연쇄 폭발 ==
            TryTriggerBomb(attackEvent);
        }

        /// <summary>
        /// Slides a grounded bomb toward its cell centre at 5 units per second and stops once it is
        /// within 0.1 units.
        /// </summary>
        private void Update()
        {
            if (Item.IsGrounded == false)
            {
                return;
            }

            if (this.Map == null)
            {
                return;
            }
            // Uses the fixed ignition cell if there is one; otherwise it takes the cell under the
            // transform.
            Vector2Int position = _fixedPosition ?? this.Map.GetMapPosition(transform.position);
            Vector2 worldPos = this.Map.GetWorldPosition(position);
            
            // On a pillar cell the target becomes the first valid non-pillar neighbour, checked in
            // the order up, down, left, right; if none qualifies the bomb keeps moving to the
            // pillar cell centre.
            if (this.Map.IsPillarAt(position))
            {
                Vector2Int[] dirs = { Vector2Int.up, Vector2Int.down, Vector2Int.left, Vector2Int.right };
                foreach (Vector2Int dir in dirs)
                {
                    Vector2Int checkPos = position + dir;
                    if (this.Map.IsValidMapPosition(checkPos) && !BomberMap.IsPillarElement(this.Map.GetElementAtPosition(checkPos)))
                    {
                        worldPos = this.Map.GetWorldPosition(checkPos);
                        break;
                    }
                }
            }
            if (Vector3.Distance(transform.position, worldPos) > 0.1f)
            {
                transform.position = Vector3.MoveTowards(transform.position, worldPos, 5f * Time.deltaTime);
            }
        }
        
        /// <summary>
        /// Server-side setup: stores the map and attacker locally, then mirrors both to clients,
        /// because Update, the warnings and the explosion all need Map on each client.
        /// </summary>
        public virtual void Initialize(BomberMap map, LivingEntity attacker)
        {
            this.Map = map;
            _attacker = attacker;
            RpcInitialize(map, attacker);
        }

        [ClientRpc]
        [ClientCallback]
        private void RpcInitialize(BomberMap map, LivingEntity attacker)
        {
            this.Map = map;
            _attacker = attacker;
        }
        
        private void OnEnable()
        {
            if (_currentEntity != null && NetworkServer.active)
            {
                // Only the server restores full health, using the base value of the max-health
                // stat.
                _currentEntity.Health = _currentEntity.Stat.MaxHealth.BaseValue;
            }
            _isTriggered = false;
            // _isTriggered was just set false, so this always switches the looping effect off.
            UpdateEffect(_isTriggered && !_isExploded);
            
            _isExploded = false;
        }

        /// <summary>
        /// Pool release hook: stops pending work, returns pooled visuals, disposes the map
        /// registration and resets interaction, trigger state and the holding player.
        /// </summary>
        public virtual void OnDespawned()
        {
            StopTimer();
            ClearWarnings();
            ClearLineRenderers();
            _mapDestroyRegistration.Dispose();

            Item.IsInteractable = true;
            _isTriggered = false;
            UpdateEffect(_isTriggered && !_isExploded);
            _isExploded = false;
            _player = null;
        }

        [ClientRpc]
        public void RpcUpdateEffect(bool isActive)
        {
            UpdateEffect(isActive);
        }
        
        private void UpdateEffect(bool isActive)
        {
            if (explosionEffectPrefab != null)
            {
                explosionEffectPrefab.SetActive(isActive);  
            }
        }

        private void StopTimer()
        {
            _removeCancelToken?.Cancel();
            _removeCancelToken?.Dispose();
            _removeCancelToken = null;
        }
        
        /// <summary>
        /// Pool spawn hook: registers RpcExplosion as the animation trigger's callback and rebinds
        /// the animator so the ignite trigger starts from a clean state.
        /// </summary>
        public virtual void OnSpawned()
        {
            StopTimer();
            
            _itemAnimationTrigger.Init(RpcExplosion);
            _networkAnimator.Animator.Rebind();
            _attacker = null;
            UpdateEffect(_isTriggered && !_isExploded);
        }

        protected override void OnGrounded(object sender, ItemEventArgs e)
        {
            base.OnGrounded(sender, e);

            if (NetworkServer.active == false)
            {
                return;
            }
            
            // Only the server starts the wait; clients learn of ignition through RpcTriggerBomb.
            WaitForValidPositionAndTriggerAsync().Forget();
        }

        [ServerCallback]
        private async UniTaskVoid WaitForValidPositionAndTriggerAsync()
        {
            float elapsed = 0f;
            // Polls once per frame while the bomb's current cell is a pillar; the this != null
            // check stops the loop once Unity has destroyed the object.
            while (this != null && this.Map.IsPillarAt(CurrentMapPosition))
            {
                // Gives up after a little more than two seconds of accumulated frame time and
                // leaves the bomb unlit.
                if (elapsed > 2f)
                {
                    Debug.LogWarning(
                        $"BomberBomb couldn't find a valid position to trigger within the time limit.",
                        this);
                    return;
                }
                
                elapsed += Time.deltaTime;
                await UniTask.Yield(destroyCancellationToken);
            }
            
            if (this == null)
            {
                return;
            }
            // Ground ignition is sent as not chained, so RpcTriggerBomb shows the ignite shout
            // instead of the chain shout.
            RpcTriggerBomb(CurrentMapPosition, false);
        }

        public void TryTriggerBomb(AttackEvent attackEvent)
        {
            // The attacker is overwritten on every call, and becomes null when the event is null
            // or its attacker is not a LivingEntity.
            _attacker = attackEvent?.attacker ? attackEvent.attacker as LivingEntity : null;

            // A null event means a direct trigger and skips the damage-type check; a real event
            // must carry the Explosion flag.
            if (attackEvent is not null)
            {
                
                if (attackEvent.damageType.HasAnyFlag(DamageType.Explosion) == false)
                {
                    return;
                }
            }
            
            // 꺼져 있을 때만 터지기
            if (_isExploded)
            {
                return;
            }
            
            if (NetworkServer.active)
            {
                NPCTextManager.Instance.CreateNPCText(transform.position, new LanguageNetworkString("NPC_ChainExplosion"), NPCTextType.Shout);
            }
            
            // Sends the bomb's current cell; RpcTriggerBomb then applies its own held, pillar and
            // already-triggered checks.
            RpcTriggerBomb(CurrentMapPosition, true);
        }

        [ClientRpc]
        public void RpcTriggerBomb(Vector2Int position, bool isChained)
        {
            // Each client ignores repeat calls, so chains that hit the same bomb from several
            // directions ignite it once.
            if (_isTriggered)
            {
                return;
            }

            if (Item.Holder != null)
            {
                // 들고있을 때는 안터짐
                return;
            }
            
            if (this.Map.IsPillarAt(position))
            {
                // 만약 스폰 위치가 블럭이면 안터짐
                return;
            }
            
            // Pins the bomb to this cell so Update stops drifting it, and disables pickup for the
            // rest of the fuse.
            _fixedPosition = position;
            Item.IsInteractable = false;
            
            _isTriggered = true;
            // Triggered and not yet exploded, so this turns the looping effect on.
            UpdateEffect(_isTriggered && !_isExploded);
            
            if (NetworkServer.active && !isChained)
            {
                NPCTextManager.Instance.CreateNPCText(transform.position, new LanguageNetworkString("NPC_Ignite"), 1,NPCTextType.Shout);
            }
            MonoSingleton<SoundManager>.Instance.PlaySound(new SoundData()
            {
                SoundEnum = bombSound,
                Position = transform.position,
                Volume = 0.2f,
                MinDistance = 0.2f,
                MaxDistance = 14f,
                FollowTarget = transform,
                IsFollowTarget = true
            });
            // The explosion is not timed here; it waits for RpcExplosion through the callback
            // registered in OnSpawned.
            _networkAnimator.SetTrigger(IgniteHash);
            ShowWarnings();
            StartTimer();
        }

        /// <summary>
        /// Only replaces the cancellation source with a new one linked to the object's lifetime; it
        /// schedules nothing itself.
        /// </summary>
        private void StartTimer()
        {
            StopTimer();
            _removeCancelToken = CancellationTokenSource.CreateLinkedTokenSource(destroyCancellationToken);
        }
        
        private void ClearWarnings()
        {
            _warningCancelToken?.Cancel();
            _warningCancelToken?.Dispose();
            _warningCancelToken = null;
            
            if (_spawnedWarnings.Count == 0)
            {
                return;
            }

            foreach (SpriteRenderer warn in _spawnedWarnings)
            {
                if (warn != null)
                {
                    // The colour is reset to white before release because pooled renderers are
                    // reused and SpawnWarningAt colours them yellow.
                    warn.color = Color.white;
                    PoolManager.Release(warn);
                }
            }
            _spawnedWarnings.Clear();
        }

        private void ClearLineRenderers()
        {
            if (_activeLineRenderers.Count == 0)
            {
                return;
            }
            
            foreach (LineRenderer line in _activeLineRenderers)
            {
                if (line != null)
                {
                    PoolManager.Release(line);
                }
            }
            _activeLineRenderers.Clear();
        }
        
        private SpriteRenderer SpawnWarningAt(Vector2Int mapPos)
        {
            // Cells outside the map produce no warning, and callers treat the null result as
            // nothing to animate.
            if (this.Map.IsValidMapPosition(mapPos) == false)
            {
                return null;
            }

            Vector2 worldPos = this.Map.GetWorldPosition(mapPos);
            SpriteRenderer instance = PoolManager.Get(warningPrefab, worldPos, Quaternion.identity, null);
            instance.gameObject.SetActive(true);
            instance.color = Color.yellow;
            _spawnedWarnings.Add(instance);
            return instance;
        }
        
        // 자동해제 경고 : 전경로 short flash 1회 후 자동 해제
        private void SpawnWarningWithAutoRelease(Vector2Int mapPos, CancellationToken token)
        {
            // Fire-and-forget flash for one cell, cancelled by the token that ClearWarnings
            // cancels.
            UniTask.Void(async () =>
            {
                SpriteRenderer warn = SpawnWarningAt(mapPos);
                if (warn == null)
                {
                    return;
                }
                try
                {
                    // Two 0.05 increments per pass make the yellow and red halves alternate:
                    // elapsed runs 0, 0.05, 0.1 up to 0.3, giving three yellow-red flashes in
                    // about 0.3 seconds, with the final break skipping a red half only if elapsed
                    // reaches 0.3 mid-pass.
                    for (float elapsed = 0f; elapsed < 0.3f; elapsed += 0.05f)
                    {
                        warn.color = Color.yellow;
                        await UniTask.WaitForSeconds(0.05f, false, PlayerLoopTiming.Update, token);
                        elapsed += 0.05f;
                        if (elapsed >= 0.3f)
                        {
                            break;
                        }
                        warn.color = Color.red;
                        await UniTask.WaitForSeconds(0.05f, false, PlayerLoopTiming.Update, token);
                    }
                }
                catch (System.OperationCanceledException)
                { 
                    // On cancel the finally still runs, and it releases the warning only if it is
                    // still in the list. ClearWarnings may already have released it, since the cancel
                    // comes from there.
                    return; 
                }
                finally
                {
                    // Remove returns false if ClearWarnings already cleared the list, which
                    // prevents releasing the same renderer to the pool twice.
                    if (warn != null && _spawnedWarnings.Remove(warn))
                    {
                        warn.color = Color.white;
                        PoolManager.Release(warn);
                    }
                }
            });
        }

        private void ShowWarnings()
        {
            // Cancels any earlier warning wave before starting a new one, and links the new source
            // to the object's lifetime.
            _warningCancelToken?.Cancel();
            _warningCancelToken?.Dispose();
            _warningCancelToken = CancellationTokenSource.CreateLinkedTokenSource(destroyCancellationToken);
            ShowWarningsSequentialAsync(_warningCancelToken.Token).Forget();
        }

        
        private async UniTaskVoid ShowWarningsSequentialAsync(CancellationToken token)
        {
            // 중앙 경고
            SpawnWarningWithAutoRelease(CurrentMapPosition, token);

            // 1. 각 방향별로 최대 거리 계산
            Vector2Int[] directions = { Vector2Int.up, Vector2Int.down, Vector2Int.left, Vector2Int.right };
            var directionDistances = new List<(Vector2Int dir, int distance)>();
            // Scans each axis over cells 1 to explosionRange - 1, which is 1 and 2 when the range
            // is 3: empty or flame-floor cells extend the reach, a destructible pillar is included
            // and stops the scan, and anything else stops it without being included.
            foreach (Vector2Int dir in directions)
            {
                Vector2Int lastPos = CurrentMapPosition;
                for (int range = 1; range < explosionRange; range++)
                {
                    Vector2Int targetMapPos = CurrentMapPosition + dir * range;
                    if (!this.Map.IsValidMapPosition(targetMapPos))
                    {
                        break;
                    }
                    var element = this.Map.GetElementAtPosition(targetMapPos);
                    if (element == null || element is BomberFlameFloor)
                    {
                        lastPos = targetMapPos;
                        continue;
                    }
                    if (element is DestructibleBomberPillar)
                    {
                        lastPos = targetMapPos;
                        break;
                    }
                    break;
                }
                // The scan runs along one axis, so the float distance is an exact cell count;
                // directions with reach 0 are dropped.
                int dist = (int)Vector2Int.Distance(CurrentMapPosition, lastPos);
                if (dist > 0)
                {
                    directionDistances.Add((dir, dist));
                }
            }

            // 2. 최대 거리 찾기
            int maxDistance = 0;
            foreach (var (dir, distance) in directionDistances)
            {
                if (distance > maxDistance)
                {
                    maxDistance = distance;
                }
            }

            // 3. 단계별로 ShowWarning
            for (int step = 1; step <= maxDistance; step++)
            {
                foreach (var (dir, distance) in directionDistances)
                {
                    if (step <= distance)
                    {
                        var pos = CurrentMapPosition + dir * step;
                        SpawnWarningWithAutoRelease(pos, token);
                    }
                }
                try
                {
                    // Cancellation ends the wave quietly, while flashes already spawned stop
                    // through the same token.
                    await UniTask.WaitForSeconds(0.1f, false, PlayerLoopTiming.Update, token);
                }
                catch (System.OperationCanceledException)
                {
                    break;
                }
            }
        }
        
        [ClientRpc]
        protected virtual void RpcExplosion()
        {
            // Each client runs the explosion at most once per use; the flag is reset on enable and
            // on despawn.
            if (_isExploded)
            {
                return;
            }
            
            _isExploded = true;
            // Stops the pending token work and removes the warnings before the real flames replace
            // them.
            _removeCancelToken?.Cancel();
            _removeCancelToken?.Dispose();
            _removeCancelToken = null;
            ClearWarnings();
            BomberExplosionAsync().Forget();
        }
        
        protected virtual async UniTask BomberExplosionAsync()
        {
            Vector2Int[] directions = { Vector2Int.up, Vector2Int.down, Vector2Int.left, Vector2Int.right };
            
            List<DestructibleBomberPillar> destructiblePillars = new();
            
            ParticleSystem bombExplodeParticle = PoolManager.Get(bombExplodeEffectPrefab, transform.position, Quaternion.identity, null);
            bombExplodeParticle.gameObject.SetActive(true);
            bombExplodeParticle.Play();
            // The bomb's own cell always burns; flames are credited to the last attacker, or to
            // the holding player when no attacker is set.
            this.Map.SpawnOrRefreshFlameAt(CurrentMapPosition, _attacker ? _attacker : _player);
            
            MonoSingleton<SoundManager>.Instance.PlaySound(new SoundData()
            {
                SoundEnum = SoundEnum.Bomber_BombExplode,
                Position = transform.position,
                Volume = 1.0f,
                MinDistance = 0.2f,
                MaxDistance = 14f,
                FollowTarget = transform,
                IsFollowTarget = true,
                IsRandomPitch = false
            });

            foreach (Vector2Int dir in directions)
            {
                // Shifts cell effects half a pillar along the blast direction: moving left with a
                // pillar width of 1 gives an offset of (-0.5, 0).
                Vector2 particleShift = dir.x != 0 
                    ? new Vector2(this.Map.pillarSize.x * 0.5f * dir.x, 0) 
                    : new Vector2(0, this.Map.pillarSize.y * 0.5f * dir.y);

                Vector2Int lastPos = CurrentMapPosition;
                // Uses the same reach rules as the warning scan, but checks validity with a second
                // argument of false, and spawns a particle and flame on every cell it reaches,
                // including the pillar cell where it stops.
                for (int range = 1; range < explosionRange; range++)
                {
                    Vector2Int targetMapPos = CurrentMapPosition + dir * range;
                    if (!this.Map.IsValidMapPosition(targetMapPos, false))
                    {
                        break;
                    }
                    var element = this.Map.GetElementAtPosition(targetMapPos);
                    if (element == null || element is BomberFlameFloor)
                    {
                        lastPos = targetMapPos;
                        Vector2 targetPos = this.Map.GetWorldPosition(targetMapPos) + particleShift;
                        ParticleSystem particle = PoolManager.Get(cellExplodeEffectPrefab, targetPos, Quaternion.identity, null);
                        particle.gameObject.SetActive(true);
                        particle.Play();
                        this.Map.SpawnOrRefreshFlameAt(targetMapPos, _attacker ? _attacker : _player);
                        continue;
                    }
                    if (element is DestructibleBomberPillar destructiblePillar)
                    {
                        destructiblePillars.Add(destructiblePillar);
                        lastPos = targetMapPos;
                        Vector2 targetPos = this.Map.GetWorldPosition(targetMapPos) + particleShift;
                        ParticleSystem particle = PoolManager.Get(cellExplodeEffectPrefab, targetPos, Quaternion.identity, null);
                        particle.gameObject.SetActive(true);
                        particle.Play();
                        this.Map.SpawnOrRefreshFlameAt(targetMapPos, _attacker ? _attacker : _player);
                        break;
                    }
                    break;
                }
                // Damage covers the bomb cell out to the last reached cell in this direction.
                DealDamageInExplosionRadius(dir, lastPos);
            }
            
            // 폭발 후 파괴 가능한 기둥 파괴
            foreach (DestructibleBomberPillar destructiblePillar in destructiblePillars)
            {
                destructiblePillar.Break();
            }
            
            // Returns the bomb to the network pool once the whole explosion has been applied.
            NetworkPoolManager.Release(this);
        }

        private void DealDamageInExplosionRadius(Vector2Int dir, Vector2Int targetPosition)
        {
            // Damage is applied only on the server; clients run only the visual part of the
            // explosion.
            if (NetworkServer.active == false)
            {
                return;
            }
            
            int range = (int)Vector2Int.Distance(CurrentMapPosition, targetPosition);
            // Starting at i = 0 includes the bomb's own cell, and the loop ends at the last
            // reached cell, so a reach of 2 damages three cells.
            for (int i = 0; i <= range; i++)
            {
                Vector2Int pos = CurrentMapPosition + dir * i;
                if (!this.Map.IsValidMapPosition(pos))
                {
                    break;
                }
                
                this.Map.DamageElementAtPosition(pos, new AttackEvent()
                {
                    damage = damageMultiplier,
                    damageType = DamageType.Explosion,
                    attacker = _attacker ? _attacker : _player,
                });
            }
        }

        protected override void OnHold(object sender, ItemEventArgs e)
        {
            base.OnHold(sender, e);
            
            // Returns when nobody holds the bomb or when the holder's entity is not a Player.
            if (Item.Holder == null)
            {
                return;
            }
            
            if (Item.Holder.CurrentEntity is not Player player)
            {
                return;
            }
            _player = player;
            if (player == null)
            {
                return;
            }
            // Picking the bomb up clears its triggered state and switches the effect off on every
            // client.
            _isTriggered = false;
            RpcUpdateEffect(_isTriggered && !_isExploded);
            // From now on each arc-attack hit by the holder calls DamageSelf; OnUnHold removes the
            // handler.
            player.Attack.ArcAttack.OnAttackHit += DamageSelf;
        }

        private void DamageSelf(HitInfo hitInfo)
        {
            if (_currentEntity != null)
            {
                // Each hit deals 1 damage with Melee and IgnoreInvincible, credited to the holding
                // player.
                _currentEntity.TakeDamage(new AttackEvent()
                {
                    damage     = 1,
                    attacker   = _player,
                    damageType = DamageType.Melee | DamageType.IgnoreInvincible
                });
            }
        }

        protected override void OnUnHold(object sender, ItemEventArgs e)
        {
            base.OnUnHold(sender, e);

            // _player is kept after release until OnDespawned clears it, so it can still act as
            // the fallback attacker for flames and damage.
            if (_player == null)
            {
                return;
            }

            _player.Attack.ArcAttack.OnAttackHit -= DamageSelf;
        }
    }
}
