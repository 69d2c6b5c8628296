/*
 * Applying writes an error log entry containing this trait's type name; removal does nothing.
 */
using UnityEngine;
namespace Traits;

public class FrictionBurn : Trait
{
    private float Param0 => Data.Params[0];
    private float Param1 => Data.Params[1];

    protected override void OnRpcApply()
    {
        Debug.LogError($"{GetType().Name}는 아직 구현되지 않았습니다.");
    }

    protected override void OnRpcRemove()
    {
    }
}
