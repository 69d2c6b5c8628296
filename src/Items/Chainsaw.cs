/*
 * Drives a networked chainsaw through a two-stage attack: a start stage that pulls a starter rope,
 * then a looping running stage. CalculateAttackCount sets the player's attack count to 1 on the
 * first swing and 2 after that. The animation callbacks read that count to spawn the rope, start
 * the sounds and retrigger the attack animation. The server resolves the arc hits, and each Cmd
 * method relays a sound change to every client through its matching ClientRpc. StopAttack and
 * UnEquip share the same teardown, and the item holder's eat and throw events force a stop while
 * the weapon is equipped.
 */
using System;
using System.Linq;
using System.Threading;
using Attacks;
using Cysharp.Threading.Tasks;
using Data.Weapons;
using DefaultNamespace;
using CyvaVan.Util;
using LastingEffects;
using Mirror;
using R3;
using UnityEngine;

namespace Items
{
    public class Chainsaw : NetworkWeapon, IAddableDirectionWeapon
    {
        /// <summary>
        /// Pooled rope taken in OnEnterAttackAnimation. StopAttack and UnEquip kill it only while
        /// its GameObject is active.
        /// </summary>
        private ChainsawLineController _chainsawLineController;

        private CancellationTokenSource _ammoTweenCancelToken;

        /// <summary>
        /// True from the first CalculateAttackCount until StopAttack or UnEquip. While it is true,
        /// later counts go to 2 and the base wait-end handling is skipped.
        /// </summary>
        private bool _isStarted = false;

        private SoundObject _soundObject;
        private SoundObject _activeSoundObject;

        /// <summary>
        /// The latest swiftness effect is kept so that a new one replaces it instead of stacking.
        /// UnEquip removes it.
        /// </summary>
        private SwiftnessEffect _lastingEffect;

        /// <summary>
        /// Time.time of the last swiftness boost. It starts at 0 and is checked against the 0.8
        /// second gap.
        /// </summary>
        private float _lastAttackTime;

        public override void SetPlayer(Player player)
        {
            base.SetPlayer(player);
        }

        protected override void Initialize()
        {
            
            AmmoType = AmmoType.Normal;
        }

        public event Action<AmmoType> OnAmmoTypeChanged;
        public event Action OnAttackDirection;

        private AmmoType _ammoType;
        public AmmoType AmmoType
        {
            get => _ammoType;
            // The event fires on every assignment, even when the value is unchanged, so
            // Initialize's assignment also notifies listeners.
            set
            {
                _ammoType = value;
                OnAmmoTypeChanged?.Invoke(_ammoType);
            }
        }

        public override void OnLocalAttackButtonDown()
        {
          
        }

        private readonly LazyResource<GameObject> _dustEffect = new("Prefab/ChainsawDustEffect");
        private readonly LazyResource<ChainsawLineController> _ropePrefab = new("Prefab/StarterRope");

        /// <summary>
        /// Resets the start flag so the next swing begins again at stage one, ends the attack
        /// animation and stops both sounds on all clients. The swiftness effect stays in place.
        /// </summary>
        private void StopAttack()
        {
            _ammoTweenCancelToken?.Cancel();
            _isStarted = false;
            PlayerAttack.playerAnimation.ResetStopAttack();
            PlayerAttack.StopAttack();

            CmdStopStartSound();
            CmdStopActiveSound();
            if (_chainsawLineController != null && _chainsawLineController.gameObject.activeSelf)
            {
                _chainsawLineController.Kill();
            }

            
        }

        public override void OnLocalAttackButtonUpEnd()
        {
        }

        public override void Equip()
        {
            base.Equip();
            OnLocalAttackButtonDown();
            Player.Watching.LookShotPos = true;
            PlayerAttack.ShotTransformOffset = new Vector3(-0.3f, -0.396f);
            PlayerAttack.shellTransform.localPosition = new Vector3(0.448f,-0.075f);
            PlayerAttack.magTransform.localPosition = new Vector3(1.666f, 0.047f);

            PlayerAttack.playerAnimation.SetClipAttackMultiplier(3, 1.125f);
            PlayerAttack.ArcAttack.SetCenterToShotPos(true);
            Player.ItemHolder.OnStartEatEvent += StopAttack;
            Player.ItemHolder.OnThrowStartEvent += StopAttack;
            PlayerAttack.ArcAttack.OnAttackHit += OnAttackHit;
        }

        /// <summary>
        /// Plays a hit sound only when every target has the Enemy flag; a null list or any
        /// non-enemy target stays silent. Integer Random.Range excludes its upper bound, so each of
        /// the two sounds has an even chance.
        /// </summary>
        private void OnAttackHit(HitInfo info)
        {
            if (info.Targets == null)
            {
                return;
            }

            if (info.Targets.Where(t => !t.EntityType.HasAnyFlag(EntityType.Enemy)).Any())
            {
                return;
            }

            if (UnityEngine.Random.Range(0, 2) == 0)
            {
                CmdPlaySound(SoundEnum.Chainsaw_Hit1, 0.3f);
            }
            else
            {
                CmdPlaySound(SoundEnum.Chainsaw_Hit2, 0.3f);
            }
        }

        private void StopAttack(object sender, ItemEventArgs e)
        {
            StopAttack();
        }

        public override void OnAttackAnimationWaitEnd()
        {
            if(_isStarted)
                return;
            
            base.OnAttackAnimationWaitEnd();
        }

        /// <summary>
        /// When the stage-one animation ends, moves the count to 2 and fires the attack trigger
        /// again, so the running stage follows directly.
        /// </summary>
        public override void OnAttackAnimationEnd()
        {
            base.OnAttackAnimationEnd();
            if (_isStarted)
            {
                if (Player.Attack.AttackCount == 1)
                {
                    Player.Attack.AttackCount = 2;
                    PlayerAttack.playerAnimation.AttackTrigger();
                }

                return;
            }
        }

        /// <summary>
        /// Repeats the StopAttack teardown without the animation reset, and also unhooks the events
        /// and removes the swiftness effect.
        /// </summary>
        public override void UnEquip()
        {
            base.UnEquip();
            Player.ItemHolder.OnStartEatEvent -= StopAttack;
            Player.ItemHolder.OnThrowStartEvent -= StopAttack;
            PlayerAttack.ArcAttack.OnAttackHit -= OnAttackHit;
            if (_lastingEffect != null)
            {
                Player.LastingEffectHolder.Remove(_lastingEffect);
            }

            _ammoTweenCancelToken?.Cancel();
            _isStarted = false;
            CmdStopStartSound();
            CmdStopActiveSound();
            if (_chainsawLineController != null && _chainsawLineController.gameObject.activeSelf)
            {
                _chainsawLineController.Kill();
            }
        }

        /// <summary>
        /// Only the server resolves hits, at angle 0, and raises OnAttackDirection. Every instance
        /// spawns the dust effect, which follows the shell transform.
        /// </summary>
        public override void OnAttackStart()
        {
            //server
            if (Player.isServer)
            {
                PlayerAttack.ArcAttack.Attack(0);
                OnAttackDirection?.Invoke();
            }
            EffectManager.Instance.CreateEffect(_dustEffect.Value, PlayerAttack.shellTransform.position, 
                PlayerAttack.shellTransform.rotation, followTarget: PlayerAttack.shellTransform.gameObject);
           
            

        }

        /// <summary>
        /// Start-up runs only for stage one: start sound, looping running sound, dust, and a pooled
        /// rope parented to the attack transform and stretched between the mag and the left hand.
        /// </summary>
        public override void OnEnterAttackAnimation()
        {
            base.OnEnterAttackAnimation();
            if (Player.Attack.AttackCount == 1)
            {
                CmdPlaySound(SoundEnum.Chainsaw_Success, 1f);
                CmdPlayActiveSound();
            }
            else
            {
                return;
            }
            EffectManager.Instance.CreateEffect(_dustEffect.Value, PlayerAttack.shellTransform.position, 
                PlayerAttack.shellTransform.rotation, followTarget: PlayerAttack.shellTransform.gameObject);
            _chainsawLineController = PoolManager.Get(_ropePrefab.Value, PlayerAttack.transform.position, Quaternion.identity,PlayerAttack.transform);
            _chainsawLineController.SetTransforms(PlayerAttack.magTransform,PlayerAttack.leftHandTransform);
        }

        /// <summary>
        /// The first call sets the count to 1 and starts the weapon. Later calls keep the count at
        /// 2 and boost at most once per 0.8 seconds. Example: after a boost at 10.0, a call at 10.5
        /// gives 0.5 and no boost; a call at 10.9 gives 0.9, so it boosts and stores 10.9.
        /// </summary>
        public override void CalculateAttackCount()
        {
            if (_isStarted)
            {
                if (Player != null)
                {
                    Player.Attack.AttackCount = 2;
                    if (Time.time - _lastAttackTime > 0.8f)
                    {
                        _lastAttackTime = Time.time;
                        CmdPlaySound(SoundEnum.Chainsaw_Success, 0.8f);
                        CmdAddSwiftnessEffect();
                    }
                }
                return;
            }

            Player.Attack.AttackCount = 1;
            _isStarted = true;
        }

        /// <summary>
        /// Runs on the server for any caller. It removes the previous effect first, so at most one
        /// effect from this chainsaw is on the player.
        /// </summary>
        [Command(requiresAuthority = false)]
        private void CmdAddSwiftnessEffect()
        {
            if (_lastingEffect != null)
            {
                Player.LastingEffectHolder.Remove(_lastingEffect);
            }
            
            _lastingEffect = new SwiftnessEffect(Player, 3, 1.5f);
            Player.LastingEffectHolder.Add(_lastingEffect);
        }

        public void Dispose()
        {
            _ammoTweenCancelToken?.Dispose();
        }

        public void AdditionalAttack(float angle)
        {
            PlayerAttack.ArcAttack.Attack(angle);
        }

        [Command(requiresAuthority = false)]
        protected void CmdStopStartSound()
        {
            RpcStopStartSound();
        }
        
        [ClientRpc]
        protected virtual void RpcStopStartSound()
        {
            _soundObject?.StopSound(true, 0.5f);
        }

        [Command(requiresAuthority = false)]
        protected void CmdStopActiveSound()
        {
            RpcStopActiveSound();
        }
        
        
        [ClientRpc]
        protected virtual void RpcStopActiveSound()
        {
            _activeSoundObject?.StopSound(true, 0.5f);
        }
        
        
        
        
        [Command(requiresAuthority = false)]
        protected void CmdPlayActiveSound()
        {
            RpcPlayActiveSound();
        }

        
        [ClientRpc]
        protected virtual void RpcPlayActiveSound()
        {
            // Returns quietly when the sound manager, the player, the attack component or Center
            // is missing.
            if (!MonoSingleton<SoundManager>.IsExist)
            {
                return;
            }
            if (Player == null || PlayerAttack == null)
            {
                return;
            }
            
            if(Player.Center == null)
                return;
            // The handle is stored so that RpcStopActiveSound can stop this looping sound, which
            // follows Player.Center.
            _activeSoundObject = MonoSingleton<SoundManager>.Instance.PlaySound(new SoundData
            {
                
               SoundEnum = SoundEnum.Chainsaw_On,
               Position = PlayerAttack.transform.position,
               Volume = 0.4f,
               MinDistance = 0.2f,
               MaxDistance = 6f,
               Loop = true,
               FollowTarget = Player.Center,
               IsFollowTarget = true,
               IsRandomPitch = false
            
           });
        }

        public void OnAddDirection(HologramHandController hologramHandController)
        {
        }

        public void OnRemoveDirection(HologramHandController hologramHandController)
        {
        }
    }
}
