/*
 * A continuous-fire flame weapon. Pressing attack starts a looping sound and applies a 0.4
 * multiplicative move-speed modifier through server commands. It also starts two cancellable
 * tasks: one waits out the rest of the first attack clip before triggering the attack animation,
 * and the other repeatedly adds burn stacks to the wielder. StopAttack cancels those tasks and
 * undoes the sound, slow and overheat effect; it runs on button release, reload, unequip and empty
 * prime ammo. Every shot spawns a scaled flame effect on all clients. The owner also creates a
 * bullet whose hits add burn stacks to living targets where the server is active.
 */
using System;
using Cysharp.Threading.Tasks;
using Effects;
using CyvaVan.Util;
using LastingEffects;
using Mirror;
using UnityEngine;
using ZLinq;
using Data.Weapons;

namespace Items
{
    public class FlameThrower : ProjectileWeapon
    {
        private readonly LazyAddressable<GameObject> _blueFlame = new LazyAddressable<GameObject>("BlueFlame");
        private readonly LazyAddressable<GameObject> _burnEffect = new LazyAddressable<GameObject>("BurnEffect");
        [NonSerialized] private System.Threading.CancellationTokenSource _cancellationTokenSource;
        [NonSerialized] private SoundObject _soundObject;
        [NonSerialized] private StatModifierMultiplicative _moveSlow;
        [NonSerialized] private Effect _overheatEffect;

        // AnimationClip의 첫 공격 애니메이션 길이 (초기화 시 설정)
        private float _firstAttackAnimationLength;

        // AnimationClip의 첫 공격 애니메이션 내 이벤트 시간 (초기화 시 설정)
        private float _attackEventTime;
        private float _lastRangedAttackTime;
        private const float SoundMinDistance = 0.2f;

        /// <summary>
        /// Caches the length of the "FlameThrowerAttack 1" clip and the time of its DoAttack event.
        /// If several clips share that name, the last one wins.
        /// </summary>
        protected override void Initialize()
        {
            base.Initialize();
            foreach (var clip in Data.AnimatorOverrideController.Value.animationClips)
            {
                if (clip.name == "FlameThrowerAttack 1")
                {
                    var attackEvent = clip.events.FirstOrDefault(t => t.functionName == "DoAttack");
                    _attackEventTime = attackEvent.time;
                    _firstAttackAnimationLength = clip.length;
                }
            }
        }

        public override void OnLocalAttackButtonDown()
        {
            CmdPlaySound(Data.SoundEffect, 1);
            CmdApplyMoveSlow();
            // The source is linked to the component's destroy token, so both loops also end when
            // the object is destroyed.
            _cancellationTokenSource = System.Threading.CancellationTokenSource.CreateLinkedTokenSource(
                this.destroyCancellationToken);
            OnAttackStartDelayInternal().Forget();
            ProcessActiveAsync().Forget();
            return;

            async UniTask OnAttackStartDelayInternal()
            {
                // For example, with a 1 s clip, the event at 0.9 s and attack speed 2, the wait is
                // (1 - 0.9) / 2 = 0.05 s. Attack speed falls back to 1 without a player.
                var attackSpeed = Player != null ? Player.Stat.AttackSpeed.Value : 1.0f;
                // (atackAnimeLength(1sec) - eventTime(0.9sec)) / attackspeed(1) 만큼 기다린 다음에 공격
                await UniTask.WaitForSeconds ((_firstAttackAnimationLength - _attackEventTime) / attackSpeed, cancellationToken:_cancellationTokenSource.Token);
                if (PlayerAttack != null)
                {
                    PlayerAttack.AttackCount += 1;
                }

                if (PlayerAttack != null)
                {
                    PlayerAttack.playerAnimation.AttackTrigger();
                }
            }
            async UniTask ProcessActiveAsync()
            {
                // Overheat lands first after 3 s and then every 2.5 s while held: at 3, 5.5, 8 s
                // and so on.
                await UniTask.WaitForSeconds(3f, cancellationToken:_cancellationTokenSource.Token);
                while (!_cancellationTokenSource.Token.IsCancellationRequested)
                {
                    CmdApplyOverheatDamage();
                    await UniTask.WaitForSeconds(2.5f, cancellationToken:_cancellationTokenSource.Token);
                }
                
            }
        }
        [ClientRpc]
        protected override void RpcPlaySound(SoundEnum soundEnum, float volume)
        {
            // Any previous loop fades out over 0.5 s first, so repeated presses do not stack
            // loops. This happens even when the early returns below skip starting a new one.
            _soundObject?.StopSound(true, 0.5f);
            if (!MonoSingleton<SoundManager>.IsExist)
            {
                return;
            }

            if (Player == null)
            {
                return;
            }

            // The loop follows the player's transform until RpcStopSound or the next play call
            // stops it.
            _soundObject = MonoSingleton<SoundManager>.Instance.PlaySound(new SoundData
            {
                SoundEnum = soundEnum,
                Position = Player.CenterPos,
                Volume = volume,
                MinDistance = SoundMinDistance,
                MaxDistance = 6,
                Loop = true,
                IsFollowTarget = true,
                FollowTarget = Player.transform
            });
        }


        public override void Shot(float angle = 0)
        {
            base.Shot(0);

            // With prime ammo exhausted, the whole attack is shut down instead of firing.
            if (CurrentAmmo <= 0 && AmmoType == AmmoType.Prime)
            {
                StopAttack();
                return;
            }

            // The effect is turned 90 degrees from the shot direction and scaled evenly by attack
            // range; a range of 1.5 gives a scale of (1.5, 1.5, 1.5).
            var fireAngle = VectorExtension.GetAngle(GetShotDir(angle)) + 90;
            var effect = NetworkSingleton<EffectManager>.Instance.CreateWeaponEffect(GetAngledShotPos(angle),
                fireAngle, Player.TraitHolder.IsBlueFlame ? _blueFlame : Data.EffectPrefab.Value);
            var scale = Data.Stat.AttackRange;
            effect.transform.localScale = new Vector3(scale, scale, scale);
            effect.transform.rotation = Quaternion.Euler(0, 0, fireAngle);

            // Everything above runs on every client for visuals; only the owning client creates
            // the damaging bullet.
            if (Player.isOwned == false) return;

            var finalAttackEvent = GetAttackEvent().Build();
            var mousePos = PlayerWatching.MousePos;
            mousePos = Quaternion.Euler(0, 0, angle) * mousePos;

            var bullet = BulletManager.Instance.CreateBullet(GetAngledShotPos(angle),
                GetAngledShotPos(angle) + GetShotDir(angle),
                ProjectileWeaponData.BulletType, ProjectileWeaponData.BulletLifeTime,
                ProjectileWeaponData.BulletSpeed, finalAttackEvent
                , default, true);
            
            // This runs on client hit, but the 2-second burn stack is added only where
            // NetworkServer.active is true, so it is applied once by the server side.
            bullet.OnClientBulletHit += (_, e) =>
            {
                if (!NetworkServer.active) return;
                if (e.target is LivingEntity entity)
                {
                    entity.LastingEffectHolder.Add(new BurnStackEffect(Player, 2f));
                }
            };
            BulletCreated(bullet);
        }

        /// <summary>
        /// Releasing the attack button here ends continuous fire when reload is clicked.
        /// </summary>
        public override void OnLocalReloadClick()
        {
            base.OnLocalReloadClick();
            if (PlayerAttack != null)
            {
                PlayerAttack.OnAttackButtonUp();
            }
        }

        /// <summary>
        /// Does not call base; it stops the flame attack and releases the button instead.
        /// </summary>
        public override void OnReloadStart()
        {
            StopAttack();
            if (PlayerAttack != null)
            {
                PlayerAttack.OnAttackButtonUp();
            }
        }

        /// <summary>
        /// Cancelling a null or already cancelled source is a no-op, so calling this repeatedly is
        /// harmless.
        /// </summary>
        private void StopAttack()
        {
            if (PlayerAttack != null)
            {
                PlayerAttack.AttackCount = 0;
            }

            _cancellationTokenSource?.Cancel();
            CmdStopSound();

            CmdRemoveMoveSlow();

            CmdCleanupOverheatEffect();
        }

        [Command]
        private void CmdApplyMoveSlow()
        {
            // Any existing modifier is removed before a new one is added, so repeated presses keep
            // exactly one 0.4 slow on move speed.
            if (_moveSlow != null)
            {
                Player.Stat.MoveSpeed.RemoveStatModifier(_moveSlow);
                _moveSlow = null;
            }

            _moveSlow = new StatModifierMultiplicative(
                this, 0.4f, StatOrderType.FirstMultiplicative);
            Player.Stat.MoveSpeed.AddStatModifier(_moveSlow);
        }

        [Command]
        private void CmdRemoveMoveSlow()
        {
            // The field is cleared even when the player is gone, so a later apply starts fresh.
            if (_moveSlow == null)
            {
                return;
            }

            if (Player != null)
            {
                Player.Stat.MoveSpeed.RemoveStatModifier(_moveSlow);
            }

            _moveSlow = null;
        }

        [Command]
        private void CmdApplyOverheatDamage()
        {
            if (Player != null)
            {
                // The overheat stack is 8, compared with 2 per flame hit on enemies.
                Player.LastingEffectHolder.Add(new BurnStackEffect(Player, 8f));
            }
        }

        public override void OnLocalAttackButtonUpEnd()
        {
            StopAttack();
            if (PlayerAttack != null)
            {
                PlayerAttack.StopAttack();
            }
        }

        /// <summary>
        /// Overridden with an empty body, so the base implementation does not run.
        /// </summary>
        public override void OnAttackEnd()
        {
        }

        public override void Equip()
        {
            base.Equip();
            if (PlayerAttack != null)
            {
                PlayerAttack.ShotTransformOffset = ProjectileWeaponData.ShotPos;
            }

            if (PlayerAttack != null)
            {
                PlayerAttack.shellTransform.localPosition = ProjectileWeaponData.ShellPos;
            }

            _lastRangedAttackTime = Time.time - 100;
            if (Player != null)
            {
                // Registering with this as the source lets RemoveBySource(this) in UnEquip and
                // OnEatHandActiveChanged remove exactly this state.
                Player.PlayerObjectController.VisualController.AddVisualState(VisualState.OilCan,this);
            }
        }

        public override void OnAttackAnimationEnd()
        {
            base.OnAttackAnimationEnd();
        }

        public override void UnEquip()
        {
            base.UnEquip();
            if (Player != null)
            {
                Player.PlayerObjectController.VisualController.RemoveBySource(this);
            }
            // StopAttack runs after base.UnEquip, so an active flame cannot outlive the weapon
            // being unequipped.
            StopAttack();
            if (PlayerAttack != null)
            {
                PlayerAttack.playerAnimation.ResetStopAttack();
            }
        }

        public override AttackEventBuilder GetAttackEvent()
        {
            var attack = base.GetAttackEvent();
            attack.SetKnockBackTime(RankController.RankData.KnockbackPower.Value);
            // Damage type follows the same blue-flame trait that chooses the effect prefab in
            // Shot.
            attack.SetDamageType(Player.TraitHolder.IsBlueFlame ? DamageType.BlueFlame : DamageType.NormalFlame);
            return attack;
        }

        [Command]
        private void CmdCleanupOverheatEffect()
        {
            // Routed from command to RPC so every client disposes its own copy of the overheat
            // effect.
            RpcCleanupOverheatEffect();
        }
        [ClientRpc]
        private void RpcCleanupOverheatEffect()
        {
            _overheatEffect?.Dispose();
            _overheatEffect = null;
        }

        [Command(requiresAuthority = false)]
        protected void CmdStopSound()
        {
            RpcStopSound();
        }
        [ClientRpc]
        protected virtual void RpcStopSound()
        {
            _soundObject?.StopSound(true, 0.5f);
        }

        public override void OnEatHandActiveChanged(bool active)
        {
            // The oil can is shown while the eat hand is inactive and removed while it is active.
            if(!active)
                Player.PlayerObjectController.VisualController.AddVisualState(VisualState.OilCan,this);
            else
                Player.PlayerObjectController.VisualController.RemoveBySource(this);
        }
    }
}
