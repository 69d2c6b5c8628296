/*
 * Trait placeholder whose apply logs an error naming the concrete unimplemented type.
 */
using UnityEngine;

namespace Traits
{
    public class BaseTrait : Trait
    {
        protected override void OnRpcApply()
        {
            Debug.LogError($"{GetType().Name}는 아직 구현되지 않았습니다.");
        }

        protected override void OnRpcRemove()
        {
        }
    }
}
