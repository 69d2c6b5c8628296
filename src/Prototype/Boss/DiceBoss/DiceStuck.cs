/*
 * Makes a dice item temporarily stuck so that it needs several hits before it rolls. The server
 * picks a hit count, swaps the dice's damage handler for one that makes it flinch, and sends the
 * count to clients. Each grounded hit on the server lowers the count, plays a short jump and a
 * tilt toward the hitter, and updates a sinking offset and one stage visual. When the count
 * reaches zero, the original handler comes back and the dice rolls for the last hitter. Server
 * methods change state first, then send an RPC whose client side returns early on the host so
 * nothing is applied twice.
 */
using System;
using Cysharp.Threading.Tasks;
using DG.Tweening;
using LitMotion;
using LitMotion.Extensions;
using Mirror;
using UnityEngine;

namespace Prototype.Boss.DiceBoss
{
    public class DiceStuck : NetworkBehaviour
    {
        /// <summary>
        /// Inclusive hit range; the int Random.Range excludes its upper bound, hence the + 1 when
        /// rolling.
        /// </summary>
        [SerializeField] Vector2Int stuckRange = new Vector2Int(5, 10);
        [SerializeField] DiceItemEvent diceItemEvent;
        [SerializeField] Transform diceTransform;
        [SerializeField] public GameObject diceMask;
        [SerializeField] public SyncMaskProperty syncMaskProperty;
        [SerializeField] Transform diceParentTransform;
        [SerializeField] GameObject[] stuckVisuals;
        [SerializeField] AnimationCurve flinchCurve = AnimationCurve.Linear(0, 0, 1, 1);
        [SerializeField] AnimationCurve jumpCurve = AnimationCurve.Linear(0, 0, 1, 1);
        [SerializeField] float rotationAngle = 15f;
        
        
        /// <summary>
        /// Captured with ??= so a second stick cannot store OnDamagedWhileStuck as the handler to
        /// restore.
        /// </summary>
        private EventHandler<ItemEventArgs> _originalOnDamaged;
        private Tween _currentFlinchTween;
        
        private int _stuckCount;
        private int _stuckMaxCount;
        /// <summary>
        /// Prevents overlapping FlinchAsync runs.
        /// </summary>
        private bool _isFlinching;
        /// <summary>
        /// Stays true after release, so later sticks succeed only 20% of the time;
        /// ResetStuckVisuals clears it.
        /// </summary>
        private bool _hasBeenStuck;
        private LivingEntity _lastAttacker;
        
        public bool IsStuck => _stuckCount > 0;
        public bool CanBeAttacked => _hasBeenStuck;

        private void Awake()
        {
            ResetStuckVisuals();
        }
        
        private void UpdateDiceParentPosition()
        {
            var localPosition = diceParentTransform.localPosition;
            // Sinks 0.1 per remaining hit plus 0.1: 3 hits left gives y = -0.4, 1 gives -0.2, and
            // none returns to 0, tweened over 0.1 s.
            localPosition.y = _stuckCount > 0 ? _stuckCount * -0.1f - 0.1f : 0f;
            LMotion.Create(diceParentTransform.localPosition, localPosition, 0.1f).BindToLocalPosition(diceParentTransform);
            
            // Zero max, meaning never stuck, falls back to 0 instead of dividing by zero.
            var progress = _stuckMaxCount > 0 ? (float)_stuckCount / _stuckMaxCount : 0f;
            
            // Maps the remaining fraction to a stage: with 4 visuals and 6 of 10 hits left, 0.6 ×
            // 3 = 1.8 rounds to index 2.
            var visualIndex = Mathf.RoundToInt(progress * (stuckVisuals.Length - 1));
            visualIndex = Mathf.Clamp(visualIndex, 0, stuckVisuals.Length - 1);
            
            for (var i = 0; i < stuckVisuals.Length; i++)
            {
                // At most one stage visual is shown, none once the count is zero.
                stuckVisuals[i].SetActive(_stuckCount > 0 && i == visualIndex);
            }
            
            diceMask.gameObject.SetActive(_stuckCount > 0);
        }

        private void OnDisable()
        {
            // Kills tweens and releases locally without an RPC, so a disabled dice does not keep
            // the swapped handler.
            if (_currentFlinchTween != null && _currentFlinchTween.IsActive())
            {
                _currentFlinchTween.Kill();
                _currentFlinchTween = null;
            }
            
            diceTransform.DOKill();
            _isFlinching = false;
            Release();
        }
        
        [ServerCallback]
        public void ServerStuck()
        {
            if (!NetworkServer.active) return;

            if (_hasBeenStuck)
            {
                // Re-sticking is skipped 80% of the time.
                if (UnityEngine.Random.value > 0.2f)
                {
                    return;
                }
            }

            // With the default (5, 10) this yields 5 to 10 hits.
            var count = UnityEngine.Random.Range(stuckRange.x, stuckRange.y + 1);
            _stuckCount = count;
            _stuckMaxCount = count;
            _hasBeenStuck = true;

            UpdateDiceParentPosition();
            Stuck();
            // Clients get the server's rolled count, so every peer shows the same stage.
            RpcStuck(count);
        }

        [ClientRpc]
        private void RpcStuck(int count)
        {
            // The host already applied this in ServerStuck.
            if (isServer) return;
            
            _stuckCount = count;
            _stuckMaxCount = count;
            _hasBeenStuck = true;
            
            UpdateDiceParentPosition();
            Stuck();
        }

        private void Stuck()
        {
            // A zero count only unlocks and leaves the damage handler alone.
            if (_stuckCount <= 0)
            {
                diceItemEvent.IsLocked = false;
                return;
            }

            _originalOnDamaged ??= diceItemEvent.RpcOnDamaged;
            // While stuck, hits reach OnDamagedWhileStuck instead of the dice's normal handler.
            diceItemEvent.RpcOnDamaged = OnDamagedWhileStuck;
            
            diceItemEvent.IsLocked = true;
            diceMask.gameObject.SetActive(true);
            
            SyncMaskProperty(true);
        }
        
        private void SyncMaskProperty(bool isEnabled)
        {
            // Sends only from the server; calls made on clients do nothing here.
            if (!NetworkServer.active) return;
            RpcSyncMaskProperty(isEnabled);
        }
        
        [ClientRpc]
        private void RpcSyncMaskProperty(bool isEnabled)
        {
            if (syncMaskProperty == null) return;
            syncMaskProperty.IsEnabled = isEnabled;
        }

        [ServerCallback]
        public void ServerRelease()
        {
            if (!NetworkServer.active) return;
            
            Release();
            RpcRelease();
        }

        /// <summary>
        /// Shared by server, clients and OnDisable. It restores the handler, unlocks, clears the
        /// hitter and hides visuals, but keeps _stuckMaxCount and _hasBeenStuck.
        /// </summary>
        private void Release()
        {
            if (_originalOnDamaged != null)
            {
                diceItemEvent.RpcOnDamaged = _originalOnDamaged;
                _originalOnDamaged = null;
            }
            
            SyncMaskProperty(false);
            
            diceItemEvent.IsLocked = false;
            _lastAttacker = null;
            // Snaps back at once instead of tweening like UpdateDiceParentPosition.
            diceParentTransform.localPosition = Vector3.zero;
            _stuckCount = 0;
            
            for (var i = 0; i < stuckVisuals.Length; i++)
            {
                stuckVisuals[i].SetActive(false);
            }
            
            diceMask.gameObject.SetActive(false);
        }
        
        /// <summary>
        /// Full reset, including _hasBeenStuck and the max count; it does not touch the damage
        /// handler or IsLocked.
        /// </summary>
        public void ResetStuckVisuals()
        {
            _stuckCount = 0;
            _stuckMaxCount = 0;
            _hasBeenStuck = false;
            
            if (diceParentTransform != null)
            {
                diceParentTransform.localPosition = Vector3.zero;
            }
            
            for (var i = 0; i < stuckVisuals.Length; i++)
            {
                stuckVisuals[i].SetActive(false);
            }
            
            if (diceMask != null)
            {
                diceMask.gameObject.SetActive(false);
            }
            
            SyncMaskProperty(false);
            
            if (_currentFlinchTween != null && _currentFlinchTween.IsActive())
            {
                _currentFlinchTween.Kill();
                _currentFlinchTween = null;
            }
            
            if (diceTransform != null)
            {
                diceTransform.DOKill();
            }
            
            _isFlinching = false;
        }

        [ClientRpc]
        private void RpcRelease()
        {
            if (isServer) return;
            Release();
        }
        
        [ServerCallback]
        public void ForceRelease()
        {
            if (!NetworkServer.active) return;
            
            _stuckCount = 0;
            Release();
            RpcForceRelease();
        }
        
        [ClientRpc]
        private void RpcForceRelease()
        {
            if (isServer) return;
            _stuckCount = 0;
            Release();
        }

        /// <summary>
        /// Counts only grounded hits on the server that carry a previous holder.
        /// </summary>
        private void OnDamagedWhileStuck(object sender, ItemEventArgs e)
        {
            if (!diceItemEvent.IsGrounded) return;
            if (!isServer) return;
            if (e.Item.PrevHolder == null) return;
            
            // Kept so the final roll goes to whoever landed the last hit.
            _lastAttacker = e.Item.PrevHolder.CurrentEntity;
            FlinchAsync(e.Item.PrevHolder.transform.position).Forget();
        }
        
        private async UniTask FlinchAsync(Vector2 attackerPosition)
        {
            if (!diceItemEvent.IsGrounded) return;
            if (_isFlinching) return; 
            
            _isFlinching = true;
            
            try
            {
                // Clearing grounded makes the guards ignore further hits until this flinch
                // finishes.
                diceItemEvent.IsGrounded = false;
                
                _stuckCount--;
                
                // Sends the lowered count so clients update visuals and play the same flinch.
                RpcInternalRollDice(attackerPosition, _stuckCount);
                
                UpdateDiceParentPosition();
                
                await RollDiceAsync(attackerPosition);
                
                diceItemEvent.IsGrounded = true;
                diceItemEvent.Item.IsGrounded = true;
                
                if (_stuckCount <= 0)
                {
                    // Read before ServerRelease, which clears _lastAttacker.
                    var attacker = _lastAttacker;
                    ServerRelease();
                    
                    if (isServer && attacker != null)
                    {
                        diceItemEvent.IsLocked = false;
                        diceItemEvent.RollTheDiceRandom(attacker);
                    }
                }
            }
            catch (Exception)
            {
                // Any failure restores grounded state so the dice can be hit again.
                diceItemEvent.IsGrounded = true;
                diceItemEvent.Item.IsGrounded = true;
            }
            finally
            {
                _isFlinching = false;
            }
        }

        [ClientRpc]
        private void RpcInternalRollDice(Vector2 kickerPosition, int stuckCount)
        {
            if (isServer) return;
            _stuckCount = stuckCount;
            UpdateDiceParentPosition();
            RollDiceClientAsync(kickerPosition).Forget();
        }
        
        private async UniTask RollDiceClientAsync(Vector2 kickerPosition)
        {
            try
            {
                diceItemEvent.IsGrounded = false;
                await RollDiceAsync(kickerPosition);
            }
            finally
            {
                // Restored in finally so a cancelled client flinch still leaves the dice hittable.
                diceItemEvent.IsGrounded = true;
                if (diceItemEvent.Item != null)
                {
                    diceItemEvent.Item.IsGrounded = true;
                }
            }
        }

        private async UniTask RollDiceAsync(Vector2 kickerPosition)
        {
            // Stops any running flinch so the new one starts from the current rotation.
            _currentFlinchTween?.Kill();
            diceTransform.DOKill();
            
            var originalRotation = diceTransform.localRotation;
            
            var selfPosition = (Vector2)transform.position;
            var directionToKicker = (kickerPosition - selfPosition).normalized;
            var angle = Mathf.Atan2(directionToKicker.y, directionToKicker.x) * Mathf.Rad2Deg;
            
            if (angle < 0) angle += 360f;
            // Snaps the direction to the nearest diagonal: 100° gives round(55 / 90) = 1, so 135°;
            // 300° gives round(2.83) = 3, so 315°.
            angle = Mathf.Round((angle - 45f) / 90f) * 90f + 45f;
            
            Vector3 rotationAxis;
            
            // Folds 405°, reached for directions just under 360°, back to 45°.
            var roundedAngle = angle % 360;
            // Each diagonal tilts around a fixed local axis, so the dice leans toward the side it
            // was hit from.
            if (Mathf.Approximately(roundedAngle, 45f))
                rotationAxis = -Vector3.right;
            else if (Mathf.Approximately(roundedAngle, 135f))
                rotationAxis = -Vector3.up;
            else if (Mathf.Approximately(roundedAngle, 225f))
                rotationAxis = Vector3.right;
            else if (Mathf.Approximately(roundedAngle, 315f))
                rotationAxis = Vector3.up;
            else
                rotationAxis = Vector3.zero;
            
            try
            {
                // The sprite hop runs alongside and is not awaited; if the item's token cancels
                // it, the hop completes.
                diceItemEvent.Item.itemSpriteTransform.DOLocalJump
                (
                    diceItemEvent.Item.itemSpriteTransformOffset,
                    jumpPower: 0.2f,
                    numJumps: 1,
                    duration: 0.1f
                )
                .SetEase(jumpCurve)
                .ToUniTask(TweenCancelBehaviour.Complete, diceItemEvent.Item.TweenCts)
                .Forget();

                // Tilts by rotationAngle over 0.1 s, then returns to the original rotation over
                // 0.05 s.
                var flinchRotation = Quaternion.AngleAxis(rotationAngle, rotationAxis) * originalRotation;
                _currentFlinchTween = diceTransform
                    .DOLocalRotateQuaternion(flinchRotation, 0.1f)
                    .SetEase(flinchCurve);
                
                await _currentFlinchTween;
                
                _currentFlinchTween = diceTransform.DOLocalRotateQuaternion(originalRotation, 0.05f).SetEase(flinchCurve);
                await _currentFlinchTween;
            }
            catch (OperationCanceledException)
            {
                diceTransform.localRotation = originalRotation;
            }
            finally
            {
                // The original rotation is restored on every exit path, including a killed tween.
                diceTransform.localRotation = originalRotation;
                _currentFlinchTween = null;
            }
        }
    }
}
