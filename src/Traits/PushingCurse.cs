/*
 * A trait whose apply step only logs an error naming its runtime type, and whose removal does
 * nothing.
 */
using UnityEngine;

namespace Traits
{
    public class PushingCurse : Trait
    {
        float PushInterval => Data.Params[0];
        /// <summary>
        /// Both properties index Data.Params, so reading this one needs at least two parameters.
        /// </summary>
        float PushForce => Data.Params[1];
        
        protected override void OnRpcApply()
        {
            Debug.LogError($"{GetType().Name}는 아직 구현되지 않았습니다.");
        }

        protected override void OnRpcRemove()
        {
        }
    }
}
