/*
 * Declares a trait with empty apply and remove overrides; Param0 and Param1 read Data.Params[0]
 * and Data.Params[1].
 */
namespace Traits
{
    public class MoveSpeedPotion : Trait
    {
        protected override void OnRpcApply()
        {
        }

        protected override void OnRpcRemove()
        {
        }

        private float Param0 => Data.Params[0];
        
        private float Param1 => Data.Params[1];
    }
}
