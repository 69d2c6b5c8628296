/*
 * A one-shot attack fired by its spawn group's event through Execute, or by the base attack flow.
 * The first attack after each spawn sets the ChaseOrGoHome flag so the monster heads home. It
 * plays a horn sound on every client through a command-to-RPC relay and sends two shockwave RPCs
 * from the server. The isAttacked flag blocks any later attack until OnSpawned resets it.
 */
using Movements;
using Mirror;
using UnityEngine;
using Wave;
using SpawnPosition = Wave.SpawnPosition;

namespace Attacks
{
    public class BoBoAttack : Attack, Wave.IGroupEventListener
    {
        [SerializeField] private SoundEnum soundEnum = SoundEnum.battle_horn;
        
        private ChaseOrGoHome _goHome;
        private bool isAttacked;

        protected override void Awake()
        {
            base.Awake();
            _goHome = GetComponent<ChaseOrGoHome>();
        }

        public void OnGroupEvent(SpawnPosition.GroupData group)
        {
            Execute(Vector2.zero);
        }

        public override void OnSpawned()
        {
            base.OnSpawned();
            isAttacked = false;
        }

        public override bool CanAttack()
        {
            return !isAttacked && base.CanAttack();
        }

        protected override void OnAttack(Vector2 direction)
        {
            // Repeats the CanAttack guard so a second call in the same life returns before doing
            // anything.
            if (isAttacked) return;
            isAttacked = true;
            
            _goHome._isGoHome = true;

            CmdPlayAttackSound();
            ShockWave();
        }
        
        
        [Server]
        private void ShockWave()
        {
            // Two overlapping rings with durations of 3 and 2.8 seconds.
            NetworkSingleton<ShockwaveManager>.Instance.RpcShockwave(transform, size: 0.02f, duration: 3, scale: new Vector2(20, 20), isFollowTarget: false);
            NetworkSingleton<ShockwaveManager>.Instance.RpcShockwave(transform, size: 0.02f, duration: 2.8f, scale: new Vector2(20, 20), isFollowTarget: false);
        }
        
        
        
        /// <summary>
        /// requiresAuthority false lets any client, not only the owner, send this command.
        /// </summary>
        [Command(requiresAuthority = false)]
        public void CmdPlayAttackSound()
        {
            RpcPlayAttackSound();
        }
        
        [ClientRpc]
        public void RpcPlayAttackSound()
        {
            MonoSingleton<SoundManager>.Instance.PlaySound(new SoundData
            {
                SoundEnum = soundEnum,
                AudioType = AudioType.SFX,
                Volume = 1f,
                MinDistance = 1,
                MaxDistance = 40f,
                Loop = false,
                Position = transform.position
            });
        }
        
    }
}
