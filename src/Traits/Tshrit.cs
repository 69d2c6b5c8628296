/*
 * Declares a trait with empty hooks; Param0 reads Data.Params[0].
 */
namespace Traits
{
    public class Tshrit : Trait
    {
        protected override void OnRpcApply()
        {
        }

        protected override void OnRpcRemove()
        {
        }

        private float Param0 => Data.Params[0];
    }
}
