/*
 * Gives the owning player one shield when a server-processed hit would drop health below Percent
 * percent of max health and no shield is up. The _isApplied flag is shared by the three handlers.
 * It blocks a second shield until a heal would lift health above that line, or until the player is
 * initialized again. OnRpcApply subscribes the handlers and creates the shield helper, and
 * OnRpcRemove must undo both.
 */
using Missing.Scripts.Util;

namespace Traits
{
    /// <summary>
    ///     * 체력이 Percent% 미만으로 내려가고 쉴드가 없으면 쉴드가 생긴다 <br/>
    ///     * 한 번 쉴드가 생기면 체력이 Percent% 위로 회복하거나 플레이어가 다시 초기화되기 전까지 쉴드가 재생성되지 않는다.
    /// </summary>
    public class Intent: Trait
    {
        private bool _isApplied;
        
        private Helpers.ShieldTraitHelper _shieldTraitHelper;

        /// <summary>
        /// Percent of max health, e.g. 30 with max health 200 gives a threshold of 60.
        /// </summary>
        private float Percent => Data.Params[0];
        private float Amount => Data.Params[1];
        
        protected override void OnRpcApply()
        {
            Player.TakeDamagePreProcessor.OnServerProcessed += OnProcessed;
            Player.OnClientHealTaken += OnHealTaken;
            Player.OnPlayerInitialized += OnPlayerInitialized;
            _shieldTraitHelper = Helpers.ShieldTraitHelper.Create(this, Player);
            _shieldTraitHelper.RpcApply();
        }

        private void OnPlayerInitialized(Player player, bool isRevive)
        {
            _isApplied = false;
        }
        
        /// <summary>
        /// 회복에서, 체력이 Percent 위로 회복된다면 쉴드를 다시 사용할 수 있다.
        /// </summary>
        private void OnHealTaken(HealEvent healEvent)
        {
            if (!_isApplied) return;
            // Health plus the heal is compared before the heal lands: health 50 healed by 15 gives
            // 65 > 60, so the shield is rearmed.
            if (Player.Health + healEvent.HealAmount > Player.Stat.MaxHealth.Value * Percent / 100)
                _isApplied = false;
        }

        private void OnProcessed(AttackEvent attackEvent)
        {
            if (_isApplied) return;
            // Health after the incoming damage is compared, e.g. 80 - 25 = 55 < 60, and the shield
            // is added only if none is up.
            if (Player.Health - attackEvent.damage < Player.Stat.MaxHealth.Value * Percent / 100 && 
                Player.Shield.ShieldAmount <= 0)
            {
                this.TriggerActivateTraitServer(); 
                Player.AddShield(new ShieldEvent(Player, Amount, ShieldEventTypes.Trait));
                _isApplied = true;
            }
        }
        
        protected override void OnRpcRemove()
        {
            Player.TakeDamagePreProcessor.OnServerProcessed -= OnProcessed;
            Player.OnClientHealTaken -= OnHealTaken;
            Player.OnPlayerInitialized -= OnPlayerInitialized;
            _shieldTraitHelper.Dispose();
        }
    }
}
