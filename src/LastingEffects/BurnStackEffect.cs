/*
 * Each stack feeds BurnEffect, whose damage counts these instances. On the server, applying a
 * stack makes sure a BurnEffect exists: an existing one is lengthened if shorter and takes this
 * stack's caster, otherwise a new one is added with this stack's Duration. Either way, the holder
 * takes a 0.01 flame hit with its text hidden.
 */
using Cysharp.Threading.Tasks;
using Data;
using Helpers;
using CyvaVan.Data;
using Mirror;
using UnityEngine;

namespace LastingEffects
{
    public class BurnStackEffect : LastingEffect
    {
        public BurnStackEffect() { }
        
        public BurnStackEffect(Entity attacker, float duration)
        {
            if (attacker is Player player)
            {
                // A player caster scales the stack duration; 4 s with a multiplier of 1.5 gives 6
                // s.
                duration *= player.PlayerStat.TickEffectDurationMultiplier.Value;
            }
            SetParameters(Database.Search<Data.StatusEffect>("StatusEffect_BurnStack_27"), attacker, duration);
        }

        public override void OnCmdApply()
        {
            base.OnCmdApply();
            if (Holder == null) return;

            // Normal flame unless an existing burn is blue.
            var damageType = DamageType.NormalFlame;
            Vector2 position = Holder.Entity.CenterPos;
            if (EffectObject is Scripts.Effect.SeperatedEffect seperatedEffect) 
                position =seperatedEffect.GetRandomEffectTransformPosition();

            var burnEffect = Holder.GetEffect<BurnEffect>();
            if (burnEffect != null)
            {
                // Only lengthens: a burn with 5 s left is untouched by a 3 s stack.
                if (burnEffect.TimeLeft < Duration)
                {
                    burnEffect.Duration = Duration;
                    burnEffect.TimeLeft = Duration;
                }

                // Later ticks then use this caster for credit, the damage cap and the same-team
                // check.
                burnEffect.Caster = Caster;
                damageType = burnEffect.IsBurningBlue ? DamageType.BlueFlame : DamageType.NormalFlame;

              
                
                // Same guard as BurnEffect's ticks: players at 4 health or below are not hit.
                if(Holder.Entity is not Player burnStackPlayer || burnStackPlayer.Health > 4f)
                    Holder.Entity.TakeDamage(new AttackEventBuilder(Caster, 0.01f)
                        .SetPosition(position)
                        .SetDamageType(damageType)
                        .SetKnockBackTime(0f)
                        .SetDirection(Vector2.zero)
                        .SetIgnoreText(true)
                        .Build());

            }
            else
            {
                if(Holder.Entity is not Player player || player.Health > 4f)
                    Holder.Entity.TakeDamage(new AttackEventBuilder(Caster, 0.01f)
                        .SetPosition(position)
                        .SetDamageType(damageType)
                        .SetKnockBackTime(0f)
                        .SetDirection(Vector2.zero)
                        .SetIgnoreText(true)
                        .Build());

                Holder.Add(new BurnEffect(Caster, Duration));
            }
        }
    }
}
