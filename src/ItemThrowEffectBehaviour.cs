/*
 * Turns a trail particle's emission on only while the item is airborne, neither grounded nor held,
 * checking each frame and writing the emission module only when that state changes. StopEmmision
 * switches emission off and latches the component disabled until SetEnabled is called.
 */
using UnityEngine;

/// <summary>
/// 물건 던질 때 나오는 잔상효과 
/// </summary>
public class ItemThrowEffectBehaviour : ItemEventBehaviour
{
    [SerializeField] private ParticleSystem throwEffectObject;
    
    private bool _isEnabled = true;
    private bool _isEffectActive = false;
    private void Update()
    {
        if (throwEffectObject == null || !_isEnabled)
        {
            return;
        }

        bool shouldEmit = !Item.IsGrounded && !Item.IsHeld;
        // Comparing with _isEffectActive skips writing the emission module on frames where nothing
        // changed.
        if (shouldEmit != _isEffectActive)
        {
            var emission = throwEffectObject.emission;
            emission.enabled = shouldEmit;
            _isEffectActive = shouldEmit;
        }
    }

    public void StopEmmision()
    {
        if (throwEffectObject == null || !_isEnabled)
        {
            return;
        }

        _isEnabled = false;
        
        var emission = throwEffectObject.emission;
        emission.enabled = false;
        _isEffectActive = false;
    }

    public void SetEnabled()
    {
        // Emission stays off after this; Update turns it back on the next frame the item is
        // airborne.
        _isEnabled = true;
    }
}
