/*
 * Gives haste with Duration and AttackSpeedMultiplier to same-team living entities healed by the
 * player, except for level-up heals and heals that began at full health.
 */
using CyvaVan;

namespace Traits
{
    // n초동안 공격 속도 n배 증폭
    public class Cheer : Trait
    {
        public float MoveSpeedMultiplier => Data.Params[0];
        public float AttackSpeedMultiplier => Data.Params[1];
        public float Duration => Data.Params[2];

        protected override void OnRpcApply()
        {
            if (Player is not null) Player.OnHealTargetEvent += OnHealTarget;
        }

        private void OnHealTarget(HealEvent healEvent)
        {
            if (healEvent.Target is LivingEntity livingEntity)
            {
                if (healEvent.HealTypes.HasAnyFlag(HealEventTypes.LevelUp)) return;
                if (livingEntity.Team != Player.Team) return;
                if (healEvent.BeforeHealth >= livingEntity.Stat.MaxHealth.Value) return; // 체력이 가득찬 상태에서 회복한 경우 제외
                this.TriggerActivateTrait();
                // Each qualifying heal adds another haste effect to the target.
                livingEntity.LastingEffectHolder.Add(new LastingEffects.HasteEffect(Player, Duration, AttackSpeedMultiplier));
            }
        }

        protected override void OnRpcRemove()
        {
            if (Player is not null) Player.OnHealTargetEvent -= OnHealTarget;
        }
    }
}
