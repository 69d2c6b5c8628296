/*
 * Charged melee weapon whose swing runs an arc attack on the server. While equipped, a
 * preprocessor scales melee damage by the charge ratio and stuns living targets once the ratio
 * reaches 0.5. The charge command overrides add a 0.75 move-speed multiplier when charging starts
 * and remove it when charging stops.
 */
using Attacks;
using LastingEffects;
using Mirror;

namespace Items
{
    public class Frypan : ChargeButtonUpWeapon
    {
        /// <summary>
        /// Handle kept so CmdOnChargeAttackStop removes the exact modifier that the start added.
        /// </summary>
        StatModifierMultiplicative _statModifierMultiplicative;
        public override void OnAttackStart()
        {
            if(!NetworkServer.active)
                return;
            PlayerAttack.ArcAttack.Attack();
        }

        public override void Equip()
        {
            base.Equip();
            PlayerAttack.playerAnimation.SetClipAttackMultiplier(1, 0.5f);
            PlayerAttack.playerAnimation.SetClipAttackMultiplier(2, 0.6f);
            Player.AttackPreProcessor.AddPreProcessor(OnPreprocess);
        }

        public override void UnEquip()
        {
            base.UnEquip();
            Player.AttackPreProcessor.RemovePreProcessor(OnPreprocess);
        }

        public override void OnChargeAttackStart()
        {
            base.OnChargeAttackStart();
        }
        
        public override void CmdOnChargeAttackStart()
        {
            base.CmdOnChargeAttackStart();
            _statModifierMultiplicative = new StatModifierMultiplicative(this, 0.75f);
            Player.Stat.MoveSpeed.AddStatModifier(_statModifierMultiplicative);
        }

        public override void OnChargeAttackStop()
        {
            base.OnChargeAttackStop();
        }
        
        public override void CmdOnChargeAttackStop()
        {
            base.CmdOnChargeAttackStop();
            Player.Stat.MoveSpeed.RemoveStatModifier(_statModifierMultiplicative);
        }

        /// <summary>
        /// Scales the damage of every melee attack, trait ones included. PullRatio 0.8 gives 0.8 ×
        /// damage and a stun built with 0.8, while 0.4 only scales damage.
        /// </summary>
        void OnPreprocess(AttackEvent attackEvent)
        {
            if(!attackEvent.damageType.HasFlagNonAlloc(DamageType.Melee))
                return;
            attackEvent.damage *= ChargeWeapon.PullRatio;
            if(ChargeWeapon.PullRatio < 0.5f)
                return;
            if(attackEvent.target is LivingEntity livingEntity)
            {
                livingEntity.LastingEffectHolder.Add(new StunEffect(Player, 1 * ChargeWeapon.PullRatio));
            }
        }
    }
}
