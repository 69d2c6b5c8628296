/*
 * Declares a trait with empty apply and remove overrides; Param0 reads the first entry of
 * Data.Params.
 */
using CyvaVan.Util;
using Mirror;

namespace Traits
{
    public class RegenerationPotion : Trait
    {
        private float Param0 => Data.Params[0];
        
        protected override void OnRpcApply()
        {
        }

        protected override void OnRpcRemove()
        {
        }
    }
}
