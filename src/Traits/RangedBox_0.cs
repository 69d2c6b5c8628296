/*
 * Declares a trait whose OnRpcApply and OnRpcRemove overrides have empty bodies and add no
 * behaviour.
 */
using Cysharp.Threading.Tasks;
using CyvaVan.Util;
using Mirror;

namespace Traits
{
    public class RangedBox_0 : Trait
    {
        protected override void OnRpcApply()
        {
        }

        protected override void OnRpcRemove()
        {
        }
    }
}
