/*
 * Implementers receive the UIPositionAnimation they work with through Initialize.
 */
using UnityEngine;

internal interface IHandleUIPositionAnimation
{
    void Initialize(UIPositionAnimation uiPositionAnimation);
}
