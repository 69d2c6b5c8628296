/*
 * Freeze visual. During Awake it subscribes to the player's wriggle animation event, and it then
 * plays all three snow particle systems each time that event fires.
 */
using UnityEngine;

public class VisualFreeze : VisualObject
{
    [SerializeField]
    private ParticleSystem _snowEffect;
    [SerializeField]
    private ParticleSystem _snowEffect2;
    [SerializeField]
    private ParticleSystem _snowEffect3;
    public override void Awake()
    {
        base.Awake();
        Player.Attack.playerAnimation.OnWriggleEvent += OnWriggle;
    }
    private void OnWriggle()
    {
        _snowEffect.Play();
        _snowEffect2.Play();
        _snowEffect3.Play();
    }
}
