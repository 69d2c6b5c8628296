/*
 * Visual that exposes a shot position and switches between a normal flame object and a blue one.
 */
using UnityEngine;

public class SpicyWimpVisualObject : VisualObject
{
    public Transform ShotPosition;

    [SerializeField] private GameObject _flameObject;
    [SerializeField] private GameObject _blueFlameObject;
    
    /// <summary>
    /// Exactly one of the two flames is active after this call; true shows the blue one.
    /// </summary>
    public void SetBlueflame(bool isBlueFlame)
    {
        _flameObject.SetActive(!isBlueFlame);
        _blueFlameObject.SetActive(isBlueFlame);
    }

    #region Weaver

    public override bool Weaved()
    {
        return true;
    }

    #endregion
}
