/*
 * Deals server-side damage to the holder once per second, starting at FirstDamage and growing by
 * DamageIncrease per tick up to MaxDamage. OnCmdApply starts a per-frame update tied to
 * RemoveCancelToken, and OnUpdate keeps the tick timer and count.
 */
using Cysharp.Threading.Tasks;
using Data;
using Helpers;
using Mirror;
using CyvaVan.Data;
using UnityEngine;

namespace LastingEffects
{
    public class BleedingEffect : LastingEffect
    {
        private const float Delay = 1f;
        private int _count;
        private float _timer;
        
        
        public BleedingEffect() { }
        
        public BleedingEffect(Entity attacker, float duration, float firstDamage, float damageIncrease, int maxDamage)
        {
            SetParameters(Database.Search<Data.StatusEffect>("StatusEffect_BleedingEffect_04"), attacker, duration, new []{ firstDamage, damageIncrease, maxDamage });
        }
        
        private float FirstDamage => Parameters[0];
        private float DamageIncrease => Parameters[1];
        /// <summary>
        /// Caps the per-tick damage.
        /// </summary>
        private int MaxDamage => (int)Parameters[2];
        
        public override void OnCmdApply()
        {
            // Starting at Delay makes the first tick land on the first update.
            _timer = Delay;
            UpdateEventHelper.Create(OnUpdate, PlayerLoopTiming.Update, RemoveCancelToken);
        }

        private void OnUpdate()
        {
            // Off the server nothing advances: the timer and count only move where damage is
            // dealt.
            if(NetworkServer.active == false) return;

            if (_timer < Delay)
            {
                _timer += Time.deltaTime;
                return;
            }

            // For example, with first 2, increase 1.5 and max 6, the ticks deal 2, 3.5, 5, 6, 6.
            float damage = FirstDamage + DamageIncrease * _count;
            damage = Mathf.Min(damage, MaxDamage);
            Holder.Entity.TakeDamage(new AttackEvent(Caster, damage, DamageType.NormalPoison)
            {
                direction = Vector2.zero,
            });
            
            _count++;
            // Subtracts one second instead of zeroing, which keeps the overshoot: 1.02 becomes
            // 0.02.
            _timer--;
        }
    }
}
