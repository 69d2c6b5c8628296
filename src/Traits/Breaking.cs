/*
 * Turns the owner's bullets by a random angle while the owner is moving, and counts the owner's
 * ranged hits on enemies as mission progress. A FixedUpdate loop compares positions to set the
 * moving flag. A bullet-created handler follows whichever projectile weapon is current. It rotates
 * the local player's bullets and relays the angle through a Command to an RPC, so other clients
 * turn their copies too. Hit counting is hooked to both the server and the client damage events.
 */
using System;
using Cysharp.Threading.Tasks;
using Helpers;
using Mirror;
using UnityEngine;

namespace Traits
{
    public class Breaking : DarkTrait<int>
    {
        private float Degree => Data.Params[0];

        /// <summary>
        /// Seeded with 0, so every instance draws the same sequence of angles.
        /// </summary>
        private System.Random Random { get; set; } = new(0);

        private bool _isMoving;
        private Vector2 _previousPosition;
        private ProjectileWeapon _projectileWeapon;

        private bool _triggerTrait;

        protected override int InitialState => 0;

        /// <summary>
        /// The mission completes once the counted hits reach the first evolution parameter.
        /// </summary>
        protected override bool MissionObjective(int state) => state >= EvolutionData.Params[0];

        protected override void GetNormalizedMissionProgress(int state)
        {
            MissionProgress.Value = state / EvolutionData.Params[0];
        }

        protected override void OnCmdApply()
        {
            LivingEntityManager.OnServerDamageTaken += OnClientProcessed;
        }

        void OnClientProcessed(IDamageTaker taker, AttackEvent attackEvent)
        {
            if (attackEvent.attacker != Player)
                return;

            if (attackEvent.target is not LivingEntity target)
                return;

            if (!attackEvent.damageType.HasFlagNonAlloc(DamageType.Ranged))
                return;

            if (!target.EntityType.HasAnyFlag(EntityType.Enemy))
                return;

            // Only permanent traits advance the mission.
            if (TraitType == TraitType.Permanent)
                MissionState += 1;
        }

        protected override void OnRpcApply()
        {
            base.OnRpcApply();

            if (Player == null)
                return;

            Player.WeaponHandler.OnWeaponChanged += OnWeaponChanged;
            UpdateEventHelper.Create(OnUpdate, PlayerLoopTiming.FixedUpdate, TraitCancellationToken);

            if (Player.WeaponHandler.CurrentWeapon is ProjectileWeapon weapon)
            {
                _projectileWeapon = weapon;
                SetupProjectileWeapon(weapon);
            }

            LivingEntityManager.OnClientDamageTaken += OnClientProcessed;
        }

        private void OnUpdate()
        {
            if (Player == null)
                return;

            Vector2 currentPosition = Player.transform.position;
            // Counts as moving only after travelling more than 0.01 units since the previous fixed
            // step while not holding an item.
            _isMoving = Vector2.Distance(currentPosition, _previousPosition) > 0.01f
                       && !Player.Item.IsHeld;

            _previousPosition = currentPosition;
            _triggerTrait = _isMoving ? true : _triggerTrait ? false : _triggerTrait;
        }

        private void OnWeaponChanged(NetworkWeapon weapon)
        {
            // Unsubscribes from the old weapon first, so a switch never leaves two weapons feeding
            // this handler; switching to a non-projectile weapon leaves none subscribed.
            if (_projectileWeapon != null) _projectileWeapon.OnBulletCreated -= OnBulletCreated;

            if (weapon is not ProjectileWeapon projectileWeapon)
                return;

            _projectileWeapon = projectileWeapon;
            SetupProjectileWeapon(projectileWeapon);
        }

        private void SetupProjectileWeapon(ProjectileWeapon weapon)
        {
            weapon.OnBulletCreated += OnBulletCreated;
        }

        public void OnBulletCreated(Bullet bullet)
        {
            if (!_isMoving)
                return;

            // Gives an integer offset in [-Degree, Degree), e.g. Degree 15 makes Next() % 30 span
            // 0 to 29 and the result span -15 to 14. A Degree below 0.5 casts the divisor to 0 and
            // throws. The draw comes before the local-player check, so remote bullets also advance
            // the sequence.
            var degree = Random.Next() % (int)(Degree * 2f) - Degree;

            // Only the local player's bullets are rotated here; other clients receive the angle
            // through RpcRotateBullet.
            if (bullet.attackEvent.attacker is not Player { PlayerController.PlayerType: PlayerType.Local })
                return;

            TriggerActivateTrait(false);
            bullet.transform.Rotate(0, 0, degree);
            CmdRotateBullet(bullet.NetworkUuid, degree);
        }

        /// <summary>
        /// requiresAuthority false lets any client invoke this on the trait's object.
        /// </summary>
        [Command(requiresAuthority = false)]
        void CmdRotateBullet(NetworkUuid networkUuid, float degree)
        {
            RpcRotateBullet(networkUuid, degree);
        }

        [ClientRpc]
        void RpcRotateBullet(NetworkUuid networkUuid, float degree)
        {
            // The owning side already rotated its bullet in OnBulletCreated, so it skips this step
            // to avoid turning it twice.
            if (networkUuid.IsOwned)
                return;

            var bullet = NetworkSingleton<BulletManager>.Instance.GetBullet(networkUuid);

            // A bullet that this client cannot find is skipped.
            if (bullet == null)
                return;

            bullet.transform.Rotate(0, 0, degree);
        }

        protected override void OnEnabled()
        {
        }

        protected override void OnDisabled()
        {
        }


        protected override void OnRpcRemove()
        {
            base.OnRpcRemove();

            if (Player == null)
                return;

            Player.WeaponHandler.OnWeaponChanged -= OnWeaponChanged;

            // Removes the bullet handler only from the weapon held at removal time.
            if (Player.WeaponHandler.CurrentWeapon is ProjectileWeapon weapon)
                weapon.OnBulletCreated -= OnBulletCreated;

            LivingEntityManager.OnClientDamageTaken -= OnClientProcessed;
        }

        protected override void OnCmdRemove()
        {
            LivingEntityManager.OnServerDamageTaken -= OnClientProcessed;
        }
    }
}
