/*
 * Animates a pooled dice item. A serializable calculator maps six local face directions to three
 * results: the face currently up, the rotation that turns a chosen face up, and the spin axis for
 * a diagonal roll. A MonoBehaviour drives the visuals from those results. Initialize must run
 * first, because summoning and rolling read the item and calculator it stores. Each roll tweens
 * the object's position, a sine hop on the item sprite and a mesh rotation over one shared
 * duration, and waits for the move and the rotation together. A new roll or CancelAnimations stops
 * the current roll through a shared token source, and ResetForPool restores the transforms for
 * reuse.
 */
using System;
using System.Threading;
using Cysharp.Threading.Tasks;
using DG.Tweening;
using CyvaVan.Util;
using LitMotion;
using LitMotion.Extensions;
using Items;
using Sound_Manager;
using Unity.Mathematics;
using UnityEngine;
using Random = UnityEngine.Random;
using Ease = DG.Tweening.Ease;

namespace Prototype.Boss.DiceBoss
{
    /// <summary>
    /// Face value n lives at index n - 1 of faceDirections, and every method reads only that array,
    /// so its order must match the DiceFace numbering.
    /// </summary>
    [Serializable]
    public class DiceFaceCalculator
    {
        [SerializeField]
        private Vector3[] faceDirections = new Vector3[6];
        
        /// <summary>
        /// 현재 주사위의 윗면을 계산합니다. (Slow)
        /// </summary>
        /// <param name="diceTransform">주사위 Transform</param>
        /// <returns>주사위의 윗면</returns>
        public DiceFace GetCurrentFace(Transform diceTransform)
        {
            // With no directions the loop would leave faceIndex at -1, so a warning and a fixed
            // fallback face are returned instead.
            if (faceDirections.Length == 0)
            {
                Debug.LogWarning("Face Directions are not set.");
                return DiceFace.Right;
            }

            // The reference up is the negated forward of the dice's parent, so the transform must
            // have a parent; a face counts as up when its rotated direction points most nearly
            // along that axis.
            var initialUp = -diceTransform.parent.forward;

            float maxDot = float.MinValue;
            int faceIndex = -1;

            // Example: if index 2 rotated gives a dot of 0.98 and every other index gives less,
            // faceIndex ends as 2 and face value 3 is returned.
            for (int i = 0; i < faceDirections.Length; i++)
            {
                Vector3 localDirection = faceDirections[i];
                Vector3 rotatedDirection = diceTransform.rotation * localDirection;
                float dot = Vector3.Dot(rotatedDirection.normalized, initialUp.normalized);

                // The strict comparison keeps the first index when two faces tie.
                if (!(dot > maxDot))
                    continue;
                
                maxDot = dot;
                faceIndex = i;
            }

            // +1 to convert index (0-5) to enum value (1-6)
            return (DiceFace) (faceIndex + 1);
        }
        
        /// <summary>
        /// 특정 면이 윗면이 되기 위한 목표 Quaternion을 계산합니다.
        /// </summary>
        /// <param name="targetFace">목표 윗면</param>
        /// <returns>목표 회전값</returns>
        public Quaternion GetRotationForFace(DiceFace targetFace)
        {
            // The byte cast maps enum value 1 to index 0.
            int faceIndex = (byte)targetFace - 1;
            
            // Values outside 1 through the array length, such as 0, return identity; in range, the
            // face's local direction is turned onto Vector3.back (-Z) by the shortest rotation, so
            // the twist about that axis is not chosen.
            if (faceIndex < 0 || faceIndex >= faceDirections.Length)
            {
                return Quaternion.identity;
            }

            // 목표 면이 있어야 하는 "로컬" 방향
            Vector3 localTargetDir = faceDirections[faceIndex];
            
            // 윗면의 목표 "월드" 방향 (즉, -forward 방향)
            Vector3 worldTargetUp = Vector3.back;
            
            // localTargetDir을 worldTargetUp으로 정렬하는 회전
            return Quaternion.FromToRotation(localTargetDir, worldTargetUp);
        }

        /// <summary>
        /// 지정된 각도(45, 135, 225, 315)에 해당하는 회전축을 반환합니다.
        /// </summary>
        /// <param name="angle">직선운동 각도 (45, 135, 225, 315)</param>
        /// <returns>회전축</returns>
        public Vector3 GetRotationAxis(float angle)
        {
            // Only the four exact diagonals produce an axis; anything else, such as 90 or a
            // negative angle whose remainder stays negative, yields Vector3.zero, while
            // CalculateMoveAngle always returns one of the four.
            angle %= 360f;
            
            // Opposite diagonals share an axis with opposite sign: 45 and 225 spin about X, 135
            // and 315 about Y.
            return angle switch
            {
                45f => -Vector3.right,
                135f => -Vector3.up,
                225f => Vector3.right,
                315f => Vector3.up,
                _ => Vector3.zero
            };
        }

        /// <summary>
        /// 디버깅을 위해 Face Directions를 Scene View에 그립니다.
        /// </summary>
        /// <param name="diceTransform">주사위 Transform</param>
        public void DrawGizmos(Transform diceTransform)
        {
            if (faceDirections == null || faceDirections.Length == 0)
                return;

            Gizmos.color = Color.yellow;
            for (int i = 0; i < faceDirections.Length; i++)
            {
                Vector3 localDirection = faceDirections[i];
                // Zero-length entries are skipped and draw nothing.
                if (localDirection == Vector3.zero)
                    continue;
                
                Vector3 rotatedDirection = diceTransform.rotation * localDirection;
                Vector3 position = diceTransform.position;
                // Each line starts at the dice's world position and runs half a unit along the
                // rotated face direction.
                Gizmos.DrawLine(position, position + rotatedDirection * 0.5f);
            }
        }
    }
    
    /// <summary>
    /// Apart from CancelAnimations and ResetForPool, which check _item for null, the members expect
    /// Initialize to have set the item and calculator.
    /// </summary>
    public class DiceAnimationController : MonoBehaviour
    {
        /// <summary>
        /// Effect under the key "Party Effect", spawned at the dice position on both summon and
        /// despawn.
        /// </summary>
        private readonly LazyAddressable<GameObject> _partyEffect = new("Party Effect");
        
        /// <summary>
        /// Only ResetForPool touches this, turning it off.
        /// </summary>
        [SerializeField]
        private SyncMaskProperty syncMaskProperty;
        
        [Header("References")]
        [SerializeField] private Transform diceMeshTransform;
        
        [Header("Animation Settings")]
        [SerializeField] private float rotationDuration = 0.5f;
        /// <summary>
        /// Eases the progress of the rotation tween in both roll methods.
        /// </summary>
        [SerializeField] private AnimationCurve rotationCurve = AnimationCurve.Linear(0f, 0f, 1f, 1f);
        /// <summary>
        /// Eases the position tween toward the target.
        /// </summary>
        [SerializeField] private AnimationCurve moveCurve = AnimationCurve.Linear(0f, 0f, 1f, 1f);
        /// <summary>
        /// Eases the hop progress v before the sine shaping in ExecuteRollAnimation.
        /// </summary>
        [SerializeField] private AnimationCurve jumpCurve = AnimationCurve.Linear(0f, 0f, 1f, 1f);
        
        private DiceFaceCalculator _faceCalculator;
        private Item _item;
        
        /// <summary>
        /// Kept so CancelAnimations can stop the running move and hop directly.
        /// </summary>
        private Tween _currentMoveTween;
        private MotionHandle _currentJumpMotion;
        
        /// <summary>
        /// Belongs to the newest roll; each roll replaces it, and either CancelAnimations or the
        /// owning roll's finally block clears it.
        /// </summary>
        private CancellationTokenSource _animCts;
        
        public Transform VisualTransform => diceMeshTransform;
        
        /// <summary>
        /// True from the start of a roll until it finishes or is cancelled; starting a roll while
        /// true cancels the old one first.
        /// </summary>
        public bool IsAnimating { get; private set; }
        
        public void Initialize(Item item, DiceFaceCalculator faceCalculator)
        {
            _item = item;
            _faceCalculator = faceCalculator;
            // The sprite stays hidden until SummonAsync shows it.
            _item.itemSpriteTransform.gameObject.SetActive(false);
        }

        public void ResetForPool()
        {
            // Cancelling first stops running tweens, which would otherwise overwrite these reset
            // values on their next update.
            CancelAnimations();
            
            if (_item != null && _item.itemSpriteTransform != null)
            {
                _item.itemSpriteTransform.localPosition = _item.itemSpriteTransformOffset;
                _item.itemSpriteTransform.localRotation = Quaternion.identity;
                _item.itemSpriteTransform.localScale = Vector3.one;
                _item.itemSpriteTransform.gameObject.SetActive(false);
            }
            
            if (diceMeshTransform != null)
            {
                diceMeshTransform.localRotation = Quaternion.identity;
                diceMeshTransform.localScale = Vector3.one * 100f;
            }
            
            if (syncMaskProperty != null)
                syncMaskProperty.IsEnabled = false;
        }
        
        public async UniTask SummonAsync()
        {
            var diceTransform = _item.itemSpriteTransform;
            
            MonoSingleton<SoundManager>.Instance.PlaySound(new SoundData
            {
                SoundEnum = SoundEnum.Dice_Change,
                Position = transform.position,
                Volume = 1,
                MinDistance = 30f,
            });
            
            // == Visual Effect ==
            NetworkSingleton<EffectManager>.Instance.CreateEffect(_partyEffect.Value, transform.position);

            // == 0. Ready to summon ==

            diceTransform.gameObject.SetActive(true);
            // Trace: the From call below snaps local Y to -1.5 and tweens it up to 2 over 0.5 s
            // with OutSine, then the second tween falls to 0 over 0.5 s with InSine, a one-second
            // arc; destroying the object kills either tween.
            var localPosition = diceTransform.localPosition;
            localPosition.y = 0;
            diceTransform.localPosition = localPosition;

            // == 1. Jump up ==
            // Go up -1.5
            await diceTransform.DOLocalMoveY(2f, .5f)
                .From(-1.5f, true, false)
                .SetEase(Ease.OutSine).ToUniTask(TweenCancelBehaviour.Kill, destroyCancellationToken);

            // == 2. Go down ==
            await diceTransform.DOLocalMoveY(0f, .5f)
                .SetEase(Ease.InSine).ToUniTask(TweenCancelBehaviour.Kill, destroyCancellationToken);
        }

        /// <summary>
        /// 주사위를 굴려 목표 윗면까지 회전시킵니다.
        /// </summary>
        /// <param name="kickerPosition">월드 전환 지점 (주사위 방향 결정용)</param>
        /// <param name="rotationAngle">회전량</param>
        public async UniTask RollAsync(
            Vector2 kickerPosition,
            float rotationAngle,
            float moveDistance,
            Vector2 targetPosition)
        {
            // Spins freely by rotationAngle degrees with no target face, around an axis chosen
            // from the kicker's direction.
            await ExecuteRollAnimation(targetPosition, async token =>
            {
                // Points from the dice toward the kicker; if the two coincide the vector
                // normalizes to zero, Atan2(0, 0) is 0, and the 45-degree axis is used.
                var direction = (kickerPosition - (Vector2)transform.position).normalized;
                // 2. 방향 분석
                float moveAngle = CalculateMoveAngle(direction);
                // Example: a direction of (-1, 0.2) is about 168.7 degrees, snaps to 135, and
                // spins around -Vector3.up.
                var rotationAxis = _faceCalculator.GetRotationAxis(moveAngle);

                // 목표 회전
                var startRotation = diceMeshTransform.localRotation;
                
                // Tweens the cumulative angle from 0 to rotationAngle; multiplying the spin on the
                // left of startRotation turns the mesh in its parent's frame, so 360 ends at the
                // start pose.
                await DOTween.To(
                        () => 0f,
                        cumulativeAngle =>
                        {
                            var spinRotation = Quaternion.AngleAxis(cumulativeAngle, rotationAxis);
                            diceMeshTransform.localRotation = spinRotation * startRotation;
                        },
                        rotationAngle,
                        rotationDuration
                    ).SetEase(rotationCurve)
                    .ToUniTask(TweenCancelBehaviour.Kill, token);
            });
        }
        
        public async UniTask RollToTargetAsync(
            Vector2 kickerPosition,
            DiceFace targetFace,
            float moveDistance,
            Vector2 targetPosition)
        {
            await ExecuteRollAnimation(targetPosition, async token =>
            {
                var startRotation = diceMeshTransform.localRotation; 
                // Progress t runs from 0 to 1: the pose slerps from the start toward the face
                // rotation, while an extra spin of extraRotations * t is composed on its right.
                var targetRotation = _faceCalculator.GetRotationForFace(targetFace);
                // Every component is a whole number of turns, so at t = 1 the spin term is
                // identity and the pose equals targetRotation.
                var extraRotations = new Vector3(
                    Random.Range(0, 1) * 360f,
                    Random.Range(0, 1) * 360f,
                    Random.Range(0, 1) * 360f
                );
                
                await DOTween.To(
                        // 최종 각도가 아닌 진행도(progress)를 보간합니다.
                        () => 0f,
                        t => 
                        {
                            // 1. "추가 스핀" 쿼터니언
                            var spinRotation = Quaternion.Euler(extraRotations * t);
                            
                            // 2. "내부 방향" 쿼터니언 (t에 따라 보간)
                            var upRotation = Quaternion.Slerp(startRotation, targetRotation, t);
                            
                            // 3. "최종 목표" 쿼터니언
                            diceMeshTransform.localRotation = upRotation * spinRotation;
                            
                        },
                        1f, // 목표 값은 1 (100% 진행상태)
                        rotationDuration
                    ).SetEase(rotationCurve)
                    .ToUniTask(TweenCancelBehaviour.Kill, token);
                
                // Snaps to the exact target after any curve overshoot or float drift; on cancel
                // the await throws first, so the mesh stays mid-roll.
                diceMeshTransform.localRotation = targetRotation;
            });
        }
        
        /// <summary>
        /// 주사위의 초기 회전값을 설정합니다.
        /// 월드 전환 전에 주사위가 보여질 각도를 지정할 때 사용합니다.
        /// </summary>
        /// <param name="face">설정할 주사위 면</param>
        public void SetInitialFace(DiceFace face)
        {
            // Sets the pose at once with no tween and does not cancel a running roll, whose next
            // update would overwrite it.
            var targetRotation = _faceCalculator.GetRotationForFace(face);
            diceMeshTransform.localRotation = targetRotation;
        }
        
        /// <summary>
        /// 이동 + 회전 동시 실행 로직
        /// </summary>
        /// <param name="targetPosition">이동 목표 월드 좌표</param>
        /// <param name="rotationTaskFactory">회전 로직을 생성하는 함수 (토큰을 인자로 받음)</param>
        private async UniTask ExecuteRollAnimation(
            Vector2 targetPosition,
            Func<CancellationToken, UniTask> rotationTaskFactory)
        {
            // Cancelling first keeps the previous roll's tweens from fighting the new ones over
            // the same transforms.
            if (IsAnimating)
                CancelAnimations();
            
            IsAnimating = true;
            var cts = new CancellationTokenSource();
            _animCts = cts;
            
            // The linked token stops the move and rotation when this roll is cancelled or the
            // object is destroyed.
            var linkedCts = CancellationTokenSource.CreateLinkedTokenSource(
                _animCts.Token, 
                this.GetCancellationTokenOnDestroy()
            );
            
            try
            {
                // === 이동 애니메이션 시작 (DOTween) ===
                // 회전과 무관하게 처음부터 targetPosition으로 이동합니다.
                _currentMoveTween = transform.DOMove(targetPosition, rotationDuration)
                    .SetEase(moveCurve);
                
                // The Vector2 target converts to a Vector3 with z = 0, so the move also drives z
                // to 0.
                var moveTask = _currentMoveTween.ToUniTask(
                    TweenCancelBehaviour.Kill, 
                    linkedCts.Token
                );
                
                // === 점프 애니메이션 시작 (LitMotion) ===
                _currentJumpMotion = LMotion.Create(0f, 1f, rotationDuration)
                    .WithEase(jumpCurve)
                    .Bind(v =>
                    {
                        if (_item == null) return;
                        // 아이템의 현재 위치가 아닌, 원래의 오프셋에 Y값을 더해 기준을 고정합니다.
                        var jumpOffset = math.sin(v * math.PI) * 2f;
                        // sin(v·π)·2 is 0 at both ends and peaks at 2 when v = 0.5; adding it to
                        // the stored offset, not the current position, keeps repeated rolls from
                        // stacking height.
                        var offsetPosition = _item.itemSpriteTransformOffset;
                        offsetPosition.y += jumpOffset;
                        
                        // Neither the token nor WhenAll covers this motion, so CancelAnimations
                        // cancels it explicitly.
                        _item.itemSpriteTransform.localPosition = offsetPosition;
                    })
                    .AddTo(this); // MonoBehaviour에 바인딩하여 오브젝트 파괴 시 자동 중단
                
                // === 회전 애니메이션 시작 (UniTask) ===
                var rotationTask = rotationTaskFactory(linkedCts.Token);
                
                // === 모든 작업이 완료될 때까지 대기 ===
                await UniTask.WhenAll(moveTask, rotationTask);
            }
            catch (OperationCanceledException) {}
            finally
            {
                // Clears state only while this roll still owns _animCts. After a cancel or a newer
                // roll, the field no longer holds this roll's source, so it is left alone.
                if (_animCts == cts)
                {
                    IsAnimating = false;
                    _animCts?.Dispose();
                    _animCts = null;
                }
            }
        }

        /// <summary>
        /// 진행 중인 모든 주사위 이동 & 회전 애니메이션을 즉시 중단합니다.
        /// </summary>
        public void CancelAnimations()
        {
            // Cancel must come before Dispose, since cancelling a disposed source throws; nulling
            // the field makes an in-flight roll's finally skip its cleanup.
            _animCts?.Cancel();
            _animCts?.Dispose();
            _animCts = null;
            
            if (_currentMoveTween != null && _currentMoveTween.IsActive())
            {
                // Kill(false) stops without completing, so the object stays where the move stopped
                // instead of jumping to the target.
                _currentMoveTween.Kill(false);
                _currentMoveTween = null;
            }

            if (_currentJumpMotion.IsActive())
            {
                _currentJumpMotion.Cancel();
            }

            // Also stops any other DOTween on these transforms, not only the roll's move.
            transform.DOKill(false);
            diceMeshTransform.DOKill(false);
            if (_item != null && _item.itemSpriteTransform != null)
            {
                // This kills SummonAsync's tweens on the sprite as well, then resets the hop
                // height; the mesh rotation is left where it stopped.
                _item.itemSpriteTransform.DOKill(false);
                _item.itemSpriteTransform.localPosition = _item.itemSpriteTransformOffset;
            }

            IsAnimating = false;
        }
        
        /// <summary>
        /// 킥커 각도에 따른 적절한 이동 방향 및 회전축 각도 반환
        /// </summary>
        /// <returns>이동 각도</returns>
        private float CalculateMoveAngle(Vector2 direction)
        {
            // Atan2 gives (-180, 180] and negatives gain 360, giving [0, 360); the result snaps to
            // the nearest 45 + 90k: 30 gives -0.17, rounding to 0, so 45, and 200 gives 1.72,
            // rounding to 2, so 225; exact halves round to even, so 90 gives 45.
            var angle = Mathf.Atan2(direction.y, direction.x) * Mathf.Rad2Deg;
            if (angle < 0) angle += 360f;
            return Mathf.Round((angle - 45f) / 90f) * 90f + 45f;
        }

        /// <summary>
        /// Finishes without awaiting anything: it hides the sprite and spawns the effect but leaves
        /// running rolls untouched.
        /// </summary>
        public async UniTask DespawnAsync()
        {
            _item.itemSpriteTransform.gameObject.SetActive(false);
            
            // == Visual Effect ==
            NetworkSingleton<EffectManager>.Instance.CreateEffect(_partyEffect.Value, transform.position);
        }
    }
}
