/*
 * Raises eat speed with a PercentAdd modifier. The modifier is added when the command-side apply
 * runs and removed when the command-side removal runs. On the client side the trait only listens
 * for eat starts, to fire the activation feedback.
 */
using CyvaVan.Util;
using UnityEngine;

namespace Traits
{
    public class FastEating : Trait
    {
        // ---- 적용 방식 ----
        // 클라이언트에서 일어나는 이벤트 기반으로,
        // 커맨드로 스탯 합연산 만든 다음 적용하고,
        // 적용 조건에서 실행됨.   

        private float Factor => Data.Params[0];
        /// <summary>
        /// The modifier is kept so that OnCmdRemove removes the exact instance that OnCmdApply
        /// added.
        /// </summary>
        private StatModifierMultiplicative _statModifierMultiplicative;
        protected override void OnCmdApply()
        {
            _statModifierMultiplicative = new StatModifierMultiplicative(this, Factor, StatOrderType.PercentAdd);
            var statValue = Player.PlayerStat.EatSpeed;
            statValue.AddStatModifier(_statModifierMultiplicative);
        }

        protected override void OnRpcApply()
        {
            var itemHolder = Player.ItemHolder;
            itemHolder.OnStartEatEvent += OnStartEat;
        }

        private void OnStartEat(object sender, ItemEventArgs e)
        {
            // Only fires feedback. The stat change stays in effect for as long as the trait is
            // held.
            this.TriggerActivateTrait();
        }

        protected override void OnRpcRemove()
        {
            var itemHolder = Player.ItemHolder;
            itemHolder.OnStartEatEvent -= OnStartEat;

        }

        protected override void OnCmdRemove()
        {
            var statValue = Player.PlayerStat.EatSpeed;
            statValue.RemoveStatModifier(_statModifierMultiplicative);
        }
    }
}
