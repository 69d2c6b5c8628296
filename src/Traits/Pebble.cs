/*
 * Declares a trait whose OnRpcApply and OnRpcRemove overrides do nothing.
 */
namespace Traits
{
    public class Pebble : Trait
    {
        protected override void OnRpcApply()
        {
        }

        protected override void OnRpcRemove()
        {
        }
    }
}
