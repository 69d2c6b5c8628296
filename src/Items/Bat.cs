/*
 * Charged melee weapon whose swing runs an arc attack on the server. While equipped, a
 * preprocessor scales melee damage and strength by the charge ratio and, at full charge, throws
 * the target. At full charge GetAttackEvent also triples strength and zeroes knockback time.
 * Charging adds a 0.75 move-speed multiplier through a server command, and releasing removes it.
 */
using Attacks;
using Mirror;
using UnityEngine;

namespace Items
{
    public class Bat : ChargeButtonUpWeapon
    {
        /// <summary>
        /// Handle of the charge slow; removal passes this same instance, and each new charge
        /// overwrites it.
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
            PlayerAttack.playerAnimation.SetClipAttackMultiplier(1, 0.3f);
            PlayerAttack.playerAnimation.SetClipAttackMultiplier(2, 0.4f);
            // Removed in UnEquip, so the scaling applies only while this weapon is held.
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
            CmdAddSlowFactor();
        }

        /// <summary>
        /// requiresAuthority = false lets any client's call run here on the server.
        /// </summary>
        [Command(requiresAuthority = false)]
        void CmdAddSlowFactor()
        {
            _statModifierMultiplicative = new StatModifierMultiplicative(this, 0.75f);
            Player.Stat.MoveSpeed.AddStatModifier(_statModifierMultiplicative);
        }

        public override void OnChargeAttackStop()
        {
            base.OnChargeAttackStop();
            CmdRemoveSlowFactor();
        }

        [Command(requiresAuthority = false)]
        void CmdRemoveSlowFactor()
        {
            if (Player == null)
                return;
            Player.Stat.MoveSpeed.RemoveStatModifier(_statModifierMultiplicative);
        }

        /// <summary>
        /// Non-melee and trait attacks pass unchanged; others scale by PullRatio (0.5 halves damage
        /// and strength), and only a ratio of at least 1 goes on to push the target.
        /// </summary>
        void OnPreprocess(AttackEvent attackEvent)
        {
            if(!attackEvent.damageType.HasFlagNonAlloc(DamageType.Melee))
                return;
            if (attackEvent.damageType.HasFlagNonAlloc(DamageType.Trait))
                return;
            attackEvent.strength *= ChargeWeapon.PullRatio;
            attackEvent.damage *= ChargeWeapon.PullRatio;
            if(ChargeWeapon.PullRatio < 1)
                return;
            if(attackEvent.target is LivingEntity livingEntity)
            {
                if(livingEntity.Stat.KnockBackResistance.Value >= 1)
                    return;
                Item item = attackEvent.target.GetComponent<Item>();
                if(item != null && item.IgnorePush)
                    return;
                // Resistance 0.25 gives multiplier 0.75, throwing the target to its position plus
                // 0.75 × strength × direction.
                var multiplier = 1 - livingEntity.Stat.KnockBackResistance.Value;
                livingEntity.ThrowToPoint(livingEntity.transform.position + multiplier * attackEvent.strength * (Vector3)attackEvent.direction);
                if (multiplier > 0)
                    DisplayTextUtility.GetPreset(TextType.Ore)
                        .GetBuilder()
                        .SetTop(Color.yellow)
                        .SetBottomLeftColor(Color.red)
                        .SetColor(Color.white)
                        .SetText("Home Run!")
                        .SetPosition(Player.CenterPos)
                        .RpcPresetBuild();
            }
        }
        
        public override AttackEventBuilder GetAttackEvent()
        {
            var builder = base.GetAttackEvent();
            // Built only to read the current strength before the builder is changed.
            var attackEvent = builder.Build();
            if (ChargeWeapon.PullRatio >= 1)
            {
                builder.SetKnockBackTime(0f);
                builder.SetStrength(3 * attackEvent.strength);
            }
            
            return builder;
        }
    }
}
