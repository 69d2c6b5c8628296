/*
 * Raises critical damage on the server and shows the trait's activation on clients when a critical
 * hit lands. OnCmdApply and OnCmdRemove add and remove the server-side modifier by source. The RPC
 * pair hooks and unhooks the client's processed-attack event.
 */
namespace Traits
{
    public class DecisiveStrike2 : Trait
    {
        private float Amount => Data.Params[0];

        protected override void OnCmdApply()
        {
            if(Player == null)
                return;
            
            // The modifier is registered with this trait as its source, which lets OnCmdRemove
            // drop it by source without keeping a reference.
            Player.PlayerStat.AddCriticalDamageModifier(new StatModifierAdditive(this,Amount,StatOrderType.Add));
        }
        
        protected override void OnRpcApply()
        {
            if(Player == null)
                return;
            
            Player.AttackPreProcessor.OnClientProcessed += OnClientProcessed;
        }

        private void OnClientProcessed(AttackEvent attackEvent)
        {
            if(!attackEvent.isCritical)
                return;

            // Critical hits of 1 damage or less do not trigger the activation signal.
            if (attackEvent.damage <= 1f)
            {
                return;
            }
            
            this.TriggerActivateTrait(false);
        }
        
        protected override void OnRpcRemove()
        {
            if(Player == null)
                return;
            
            Player.AttackPreProcessor.OnClientProcessed -= OnClientProcessed;
        }

        protected override void OnCmdRemove()
        {
            if(Player == null)
                return;
            
            Player.PlayerStat.RemoveCriticalDamageModifierFromSource(this);
        }
    }
}
