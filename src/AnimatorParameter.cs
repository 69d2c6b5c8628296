/*
 * Serializable record of one animator parameter; FormerlySerializedAs keeps data saved under the
 * capitalized field names loading.
 */
using UnityEngine;
using UnityEngine.Serialization;

[System.Serializable]
public class AnimatorParameter
{
    [FormerlySerializedAs("Id")] public int id;
    [FormerlySerializedAs("Type")] public AnimatorControllerParameterType type;
    [FormerlySerializedAs("Value")] public float value;
}
