/*
 * Pushes the inspector's fist type to the linked watch when it changes, also in edit mode; a
 * change made while no watch is linked is recorded but never sent.
 */
using UnityEngine;

[ExecuteAlways]
public class MrFistAnimationValue : MonoBehaviour
{
    [SerializeField]private MrFistWatch.FistType _fistType;
    private MrFistWatch.FistType _prevFistType;

    [SerializeField]private MrFistWatch _mrFistWatch;

    void Update()
    {
        if (_fistType == _prevFistType)
        {
            return;
        }

        _prevFistType = _fistType;

        if(_mrFistWatch == null)
        {
            return;
        }

        _mrFistWatch.SetCurFistType(_fistType);
    }
}
