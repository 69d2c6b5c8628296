/*
 * Sweat particle visual for the parent player. Two effects play while the component is enabled,
 * and three more burst each time the player's animation raises its wriggle event.
 */
using UnityEngine;

public class SweatVisualObject : VisualObject
{
    [SerializeField]
    private ParticleSystem _sweatEffect;
    
    [SerializeField]
    private ParticleSystem _sweatEffect2; 
    
    [SerializeField]
    private ParticleSystem _sweatEffect3;   
    
    [SerializeField]
    private ParticleSystem _sweatEffect4;   
    
    [SerializeField]
    private ParticleSystem _sweatEffect5;
    
    public override void Awake()
    {
        base.Awake();
        // Must follow base.Awake, which is where Player is assigned.
        Player.Attack.playerAnimation.OnWriggleEvent += OnWriggle;
    }

    /// <summary>
    /// These three bursts are separate from the two continuous effects, which OnEnable and
    /// OnDisable control.
    /// </summary>
    private void OnWriggle()
    {
        _sweatEffect3.Play();
        _sweatEffect4.Play();
        _sweatEffect5.Play();
    }

    private void OnEnable()
    {
        _sweatEffect.Play();
        _sweatEffect2.Play();
    }
    
    private void OnDisable()
    {
        // StopEmitting lets particles that were already emitted finish instead of vanishing at
        // once.
        _sweatEffect.Stop(false, ParticleSystemStopBehavior.StopEmitting);
        _sweatEffect2.Stop(false, ParticleSystemStopBehavior.StopEmitting);
    }

    #region Weaver

    public override bool Weaved()
    {
        return true;
    }

    #endregion
}
