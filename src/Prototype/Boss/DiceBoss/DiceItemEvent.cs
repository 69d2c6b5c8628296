/*
 * Drives a networked dice item: the server picks each roll's target face and landing point, plays
 * the roll itself, and sends the same values to pure clients by ClientRpc so every peer animates
 * the same result. On the server, a player's hit on a grounded die is blocked by the damage
 * pre-processor and becomes a roll through RpcOnDamaged, OnDamaged and RollTheDiceRandom.
 * RollDiceSequenceAsync owns the shared IsLocked, IsGrounded and IsRolling flags: it will not
 * start unless the die is grounded and unlocked, and it restores the flags when the animation
 * ends. The landing point comes from DiceMovementCalculator, which is given the positions of every
 * other active die; afterwards the server settles CurrentFace and sticks the die again.
 * OnDespawned resets the per-use state when the object is reused through the pool.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Cysharp.Threading.Tasks;
using CyvaVan.Util;
using Mirror;
using R3;
using UnityEngine;
using ZLinq;

namespace Prototype.Boss.DiceBoss
{
    public class DiceItemEvent : ItemEventBehaviour, IPoolDespawn
    {
        [Header("References")]
        [SerializeField]
        public DiceStuck diceStuck;

        [SerializeField]
        private DiceAnimationController animationController;

        [SerializeField]
        private DiceFaceCalculator faceCalculator;

        /// <summary>
        /// Replaced in Awake by the animation controller's visual transform, so every face
        /// calculation reads the animated visual rather than a serialized value.
        /// </summary>
        [SerializeField]
        private Transform diceTransform;

        /// <summary>
        /// When false, OnDamaged never rolls the die, but the pre-processor still stops the damage.
        /// </summary>
        [SerializeField]
        private bool isCanRotateWithDamage = true;

        private readonly LazyResource<GameObject> _diceEffectPrefab = new("Prefab/DiceLandEffect");
        private readonly LazyAddressable<GameObject> _diceDespawnEffect = new("DiceDespawnEffect");
        private LivingEntity _currentEntity;
        /// <summary>
        /// Guards SetInitialFace against a second call; OnDespawned clears it so a reused die can
        /// take a new initial face.
        /// </summary>
        private bool _isInitialFaceSet = false;
        public ReactiveProperty<DiceFace> CurrentFace { get; } = new(new DiceFace(1));
        /// <summary>
        /// Starts true. In this file it is cleared only by a pure client receiving a roll RPC, or
        /// at the end of a roll when the die is not stuck.
        /// </summary>
        public bool IsLocked { get; set; } = true;
        public bool IsGrounded { get; set; } = true;

        public DiceBehavior Behavior { get; set; }
        public bool IsRolling { get; set; }

        /// <summary>
        /// Awake assigns OnDamaged to it. It is a plain delegate field that the server invokes
        /// directly, not a network RPC.
        /// </summary>
        public EventHandler<ItemEventArgs> RpcOnDamaged;

        protected override void Awake()
        {
            base.Awake();
            RpcOnDamaged = OnDamaged;
            _currentEntity = GetComponent<LivingEntity>();

            animationController.Initialize(Item, faceCalculator);
            // From here on diceTransform is the controller's visual, which Start,
            // RollTheDiceRandom and RollDiceSequenceAsync pass to the face calculator.
            diceTransform = animationController.VisualTransform;
        }

        /// <summary>
        /// Keeps the die locked and airborne during the summon animation, then marks it grounded,
        /// on the item as well. On the server it also sticks the die. IsLocked stays true
        /// afterwards.
        /// </summary>
        public async UniTask SummonAsync()
        {
            IsLocked = true;
            IsGrounded = false;
            await animationController.SummonAsync();
            IsGrounded = true;
            if (Item != null)
                Item.IsGrounded = true;

            if (NetworkServer.active)
            {
                diceStuck.ServerStuck();
            }
        }

        /// <summary>
        /// Runs on every client: it locks the die, resets the stuck visuals, shows the mask, and
        /// then starts the despawn without awaiting it.
        /// </summary>
        [ClientRpc]
        public void RpcDespawn(bool isFailure)
        {
            IsLocked = true;
            diceStuck.ResetStuckVisuals();
            diceStuck.diceMask.gameObject.SetActive(true);
            diceStuck.syncMaskProperty.IsEnabled = true;
            DespawnAsync(isFailure).Forget();
        }

        /// <summary>
        /// A successful despawn waits for the despawn animation. A failed one skips it and shows
        /// the change effect and sound instead. Either way only the server then releases the object
        /// to the network pool.
        /// </summary>
        public async UniTask DespawnAsync(bool isFailure)
        {
            if (NetworkServer.active)
            {
                IsLocked = true;
                IsGrounded = false;
            }

            if (!isFailure)
            {
                await animationController.DespawnAsync();
            }

            // 실패여도 아이템은 사라지므로 수행
            if (isFailure)
            {
                NetworkSingleton<EffectManager>.Instance.CreateEffect(_diceDespawnEffect.Value,
                    transform.position);
                MonoSingleton<SoundManager>.Instance.PlaySound(new SoundData
                {
                    SoundEnum = SoundEnum.Dice_Change, Position = transform.position,
                    Volume = 1f, MinDistance = 30f
                });
            }

            if (NetworkServer.active)
            {
                // isFailure는 모든 호출에 대해 동일해야함.
                NetworkPoolManager.Release(gameObject);
            }
        }

        private void Start()
        {
            // Seeds CurrentFace on the server from however the visual happens to be oriented at
            // start.
            if (isServer)
            {
                // 서버에서 주사위 최초 Face 세팅
                CurrentFace.Value = faceCalculator.GetCurrentFace(diceTransform);
            }
        }

        public override void OnStartClient()
        {
            base.OnStartClient();
            // Paired with the removal in OnStopClient, so the handler is registered only while the
            // client side is running.
            _currentEntity.TakeDamagePreProcessor.AddPreProcessor(OnTakeDamagePreProcess, true);

            // 초기 Face는 RPC로 별도 전송되므로 여기서는 소환만
            SummonAsync().Forget();
        }

        public override void OnStopClient()
        {
            base.OnStopClient();
            animationController.CancelAnimations();
            _currentEntity.TakeDamagePreProcessor.RemovePreProcessor(OnTakeDamagePreProcess);
        }

        /// <summary>
        /// Restores per-use state for pool reuse: the die is locked and grounded, not rolling,
        /// placed at the origin, set to Random behaviour, and its initial-face guard is cleared.
        /// </summary>
        public void OnDespawned()
        {
            _isInitialFaceSet = false;
            IsLocked = true; // Kick 이나 Dash 당할 방지
            IsGrounded = true; // 강제 스턴 방지
            IsRolling = false;

            transform.SetPositionAndRotation(Vector3.zero, Quaternion.identity);
            diceStuck.ResetStuckVisuals();
            animationController.ResetForPool();
            Behavior = DiceBehavior.Random;
        }

        /// <summary>
        /// Runs wherever the client has started. If Item is missing or not grounded, it returns
        /// before clearing isProcessable, so that hit is processed normally. Otherwise the hit
        /// never reaches the entity. A player attacker is recorded as PrevHolder on every peer, but
        /// only the server turns the hit into a roll.
        /// </summary>
        private void OnTakeDamagePreProcess(AttackEvent e)
        {
            // Item이 null인경우 (발사체에 맞은경우?) 로직을 실행하지 않음.
            if (Item == null)
                return;

            // 땅에 있는 상태에서만 가능
            if (!Item.IsGrounded)
                return;

            if (e.attacker is Player player)
            {
                Item.PrevHolder = player.ItemHolder;

                if (isServer)
                {
                    // OnDamaged reads args.Item.PrevHolder, so PrevHolder must be assigned above
                    // before this call.
                    RpcOnDamaged.Invoke(this, new ItemEventArgs(Item, Item.PrevHolder));
                }
            }

            // 데미지가 해당 주사위에 도달하지 않음.
            e.isProcessable = false;
        }

        /// <summary>
        /// Each guard drops the roll silently. The kicker passed on is the entity of the holder
        /// just recorded as PrevHolder.
        /// </summary>
        private void OnDamaged(object sender, ItemEventArgs args)
        {
            if (!isCanRotateWithDamage)
                return;

            // 잠겨 있는 상태엔 다른 플레이어가 때리는 경우에 대해 연출 일어나지 않도록 함
            if (IsLocked)
                return;

            // 특정 조건에서만 돌리기. 서클에 의해 스턴된 이후로는 드래그로 돌릴 수 없도록
            if (!diceStuck.CanBeAttacked)
                return;

            RollTheDiceRandom(args.Item.PrevHolder.CurrentEntity);
        }

        /// <summary>
        /// Scans the whole scene on every call. The filters keep this die and inactive dice out of
        /// the collision and overlap checks.
        /// </summary>
        private List<Vector2> CollectOtherDicePositions()
        {
            return FindObjectsByType<DiceItemEvent>(FindObjectsSortMode.None)
                .AsValueEnumerable()
                .Where(d => d != this && d != null && d.gameObject.activeInHierarchy)
                .Select(d => (Vector2)d.transform.position)
                .ToList();
        }

        /// <summary>
        /// Follows the same flow as RollTheDiceRandom, but turns a fixed 90 degrees instead of
        /// aiming at a face and first releases the stuck state. It does not check IsLocked itself;
        /// RollDiceSequenceAsync still refuses to start while the die is locked.
        /// </summary>
        [ServerCallback]
        private void RollTheDice90Degrees(LivingEntity kicker)
        {
            if (!NetworkServer.active)
                return;

            if (kicker == null)
            {
                Debug.LogError("Kicker is null");
                return;
            }

            diceStuck.ForceRelease();

            // Step 1: 서버에서 다른 DiceItemEvent 위치 수집
            var otherDicePositions = CollectOtherDicePositions();

            // Step 2: 서버에서 물리적 이동 좌표 계산
            Vector2 origin = transform.position;
            Vector3 directionFromOwner = (kicker.transform.position - transform.position).normalized;

            // 주사위 90도 회전하도록 계산
            float currentAngle = Mathf.Atan2(directionFromOwner.y, directionFromOwner.x) * Mathf.Rad2Deg;
            if (currentAngle < 0) currentAngle += 360f;
            // Snaps the kicker's direction to the nearest diagonal, 45 + 90k degrees. For example,
            // a kicker at 100° gives (100-45)/90 ≈ 0.61, which rounds to 1, so baseAngle is 135°.
            float baseAngle = Mathf.Round((currentAngle - 45f) / 90f) * 90f + 45f;
            Vector2 baseDirection = new Vector2(
                Mathf.Cos(baseAngle * Mathf.Deg2Rad),
                Mathf.Sin(baseAngle * Mathf.Deg2Rad)
            );

            // 최종 이동 좌표 계산
            Vector2 targetPosition =
                DiceMovementCalculator.CalculateMovePosition(origin, -baseDirection, 2f, otherDicePositions);

            // Step 3: 서버에서 시각적 연출 시작
            RollDiceSequenceAsync(async () =>
            {
                await animationController.RollAsync(kicker.transform.position, 90f, 2f, targetPosition);
            }).Forget();

            // Step 4: 클라이언트들에게 동일한 연출 전송
            RpcInternalRollDice(kicker.transform.position, 90f, 2f, targetPosition);
        }

        [ServerCallback]
        public void RollTheDiceRandom(LivingEntity kicker)
        {
            if (!NetworkServer.active)
                return;

            // IsLocked일 때는 롤링 불가. 필요에 따라 이 조건을 제거할 수 있습니다.
            if (IsLocked)
            {
                Debug.LogWarning($"[DiceItemEvent] RollTheDiceRandom blocked by IsLocked");
                return;
            }

            if (kicker == null)
            {
                Debug.LogError("Kicker is null");
                return;
            }

            // Step 1: 서버에서 다른 DiceItemEvent 위치 수집
            var otherDicePositions = CollectOtherDicePositions();
            var origin = (Vector2)transform.position;

            // Reads the face from the visual's actual orientation, not from CurrentFace, so the
            // step is relative to how the die really lies.
            DiceFace current = faceCalculator.GetCurrentFace(diceTransform);
            DiceFace targetFace;

            switch (Behavior)
            {
                case DiceBehavior.Increment:
                {
                    // +1 증가 (반복 가능)
                    int incremented = (byte)current + 1;
                    if (incremented > 6) incremented = 1;
                    targetFace = new DiceFace(incremented);
                    break;
                }
                case DiceBehavior.Decrement:
                {
                    // -1 감소 (반복 가능)
                    int decremented = (byte)current - 1;
                    // Wraps at the bottom: a current face of 1 gives 0, which becomes 6.
                    if (decremented < 1) decremented = 6;
                    targetFace = new DiceFace(decremented);
                    break;
                }
                default: // DiceBehavior.Random
                {
                    // 완전히 새로운, 현재와 다른 면으로 롤링
                    do
                    {
                        // Random.Range with ints excludes its upper bound, so faces are 1 to 6.
                        // The loop retries until the result differs from the current face.
                        targetFace = new DiceFace(UnityEngine.Random.Range(1, 7));
                    } while (targetFace == current);
                    break;
                }
            }

            // Step 2: 서버에서 물리적 이동 경로 계산
            Vector3 directionFromOwner = (kicker.transform.position - transform.position).normalized;
            float currentAngle = Mathf.Atan2(directionFromOwner.y, directionFromOwner.x) * Mathf.Rad2Deg;
            // The angle is not normalised here, and the result is still correct: -100° gives
            // -145/90 ≈ -1.61, which rounds to -2, so baseAngle is -135°. That is the same
            // diagonal as 225°.
            float baseAngle = Mathf.Round((currentAngle - 45f) / 90f) * 90f + 45f;
            // This vector points toward the kicker. It is negated for the move, so the die travels
            // 2 units away from the kicker before any reflections.
            Vector2 baseDirection = new Vector2(
                Mathf.Cos(baseAngle * Mathf.Deg2Rad),
                Mathf.Sin(baseAngle * Mathf.Deg2Rad)
            );

            // 최종 이동 좌표 계산
            Vector2 targetPosition =
                DiceMovementCalculator.CalculateMovePosition(origin, -baseDirection, 2f, otherDicePositions);

            // Step 3: 서버에서 시각적 연출 시작 (특정 면으로)
            RollDiceSequenceAsync(async () =>
            {
                // The RPC that follows sends this same face and landing point, so clients never
                // roll their own random value.
                await animationController.RollToTargetAsync(kicker.transform.position, targetFace, 2f, targetPosition);
            }).Forget();

            // Step 4: 클라이언트들에게 동일한 연출 전송
            RpcInternalRollDiceToTarget(kicker.transform.position, targetFace, 2f, targetPosition);
        }

        /// <summary>
        /// Sets the visual orientation and the reactive value once per use. Later calls are logged
        /// and ignored until OnDespawned clears the guard.
        /// </summary>
        public void SetInitialFace(DiceFace face)
        {
            if (_isInitialFaceSet)
            {
                Debug.LogWarning("Initial face already set. Ignoring duplicate call.");
                return;
            }

            _isInitialFaceSet = true;
            animationController.SetInitialFace(face);
            CurrentFace.Value = face;
        }

        [ClientRpc]
        public void RpcSetInitialFace(DiceFace face)
        {
            SetInitialFace(face);
        }

        /// <summary>
        /// Both isServer branches return, so only pure clients animate here; the server, including
        /// a host, already ran the sequence itself.
        /// </summary>
        [ClientRpc]
        private void RpcInternalRollDice(Vector2 kickerPosition, float rotationAngle, float moveDistance,
            Vector2 targetPosition)
        {
            // 서버에서는 이미 시각 연출을 실행했으므로 중복 방지
            if (isServer && isClient)
            {
                // Host 모드: 서버에서 이미 실행했으므로 스킵
                return;
            }
            else if (isServer && !isClient)
            {
                return;
            }

            // 클라이언트 연출만 실행 (Pure Client)
            // RPC로 직접 전송된 정확한 좌표를 사용
            IsLocked = false;
            // The lock is cleared first so that a lock still held in local client state cannot
            // make RollDiceSequenceAsync drop a roll the server has already committed to.
            RollDiceSequenceAsync(async () =>
            {
                await animationController.RollAsync(kickerPosition, rotationAngle, moveDistance, targetPosition);
            }).Forget();
        }

        /// <summary>
        /// 특정 눈금(5, 6 등)으로 굴리는 RPC
        /// </summary>
        [ClientRpc]
        private void RpcInternalRollDiceToTarget(Vector2 kickerPosition, DiceFace targetFace, float moveDistance,
            Vector2 targetPosition)
        {
            // 서버에서는 이미 시각 연출을 실행했으므로 중복 방지
            if (isServer && isClient)
            {
                return;
            }
            else if (isServer && !isClient)
            {
                return;
            }

            // 클라이언트 연출만 실행 (Pure Client)
            // RPC로 직접 전송된 정확한 좌표를 사용
            IsLocked = false;
            RollDiceSequenceAsync(async () =>
            {
                await animationController.RollToTargetAsync(kickerPosition, targetFace, moveDistance, targetPosition);
            }).Forget();
        }

        private async UniTask RollDiceSequenceAsync(Func<UniTask> animationTask)
        {
            if (!IsGrounded)
            {
                Debug.LogWarning("[DiceItemEvent] RollDiceSequenceAsync blocked: IsGrounded = false");
                return;
            }

            if (IsLocked)
            {
                Debug.LogWarning("[DiceItemEvent] RollDiceSequenceAsync blocked: IsLocked = true");
                return;
            }
            
            // The flags are set before the first await, so any roll requested while this one
            // animates is rejected by the gates above.
            IsLocked = true;
            IsGrounded = false;
            IsRolling = true;

            try
            {
                // 주어진 시각적 연출 실행
                await animationTask();

                // The landing effect and sound play on every peer that runs the sequence. Only the
                // block below is server-specific.
                NetworkSingleton<EffectManager>.Instance.CreateEffect(_diceEffectPrefab.Value,
                    transform.position);
                MonoSingleton<SoundManager>.Instance.PlaySound(new SoundData
                {
                    SoundEnum = SoundEnum.Dice_Land, Position = transform.position,
                    Volume = 1f, MinDistance = 30f
                });

                // 서버에서의 로직 (주사위 값 판정 등)
                if (isServer)
                {
                    // 현재 면을 계산해서 반환
                    DiceFace face = faceCalculator.GetCurrentFace(diceTransform);
                    // The face is read from the landed visual. Only the server writes CurrentFace
                    // and sticks the die again.
                    CurrentFace.Value = face;
                    diceStuck.ServerStuck();
                }

                // Unity Physics가 완전히 멈출 때까지 약간의 안정화 시간을 부여합니다.
                await UniTask.Delay(100);
            }
            catch (Exception e)
            {
                // Exceptions are logged rather than rethrown, so the finally block still restores
                // the flags instead of leaving the die airborne.
                Debug.LogException(e);
            }
            finally
            {
                IsRolling = false;
                IsGrounded = true;
                if (Item != null)
                    Item.IsGrounded = true; // 멈춘 이후에 true로 수정

                // 주사위 Activation에 의해 IsLocked이 풀리기 전에 굴리기 시작하면 IsLocked이 풀려버림.
                if (!diceStuck.IsStuck)
                {
                    // The die is unlocked only when it is not stuck. On the server, the
                    // ServerStuck call above runs first, so a die it sticks stays locked.
                    IsLocked = false;
                }
            }
        }

        // 에디터에 기즈모 표시
        private void OnDrawGizmosSelected()
        {
            // Lets the gizmo draw safely in the editor before the reference is assigned.
            if (animationController == null) return;

            // Visual이 이미 기울어진 상태에서 현재 윗면을 계산하므로,
            // 추가 회전 없이 바로 Visual Transform을 사용합니다.
            Transform visualTransform = animationController.VisualTransform;
            if (visualTransform != null)
            {
                faceCalculator.DrawGizmos(visualTransform);
            }
        }
    }
}
