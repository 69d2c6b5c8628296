/*
 * Fires the GoAngel trigger on the CustomNetworkAnimator attached to this scene singleton when
 * CallAngelUI is called, and does nothing if Awake found no such component.
 */
using UnityEngine;

[SingletonLifeTime(LifeTime.Scene)]
public class AngelEffectUI : MonoSingleton<AngelEffectUI>
{
    private CustomNetworkAnimator _angelEffectAnimator;
    private static readonly int GoAngel = Animator.StringToHash("GoAngel");
    
    protected override void Awake()
    {
        base.Awake();
        _angelEffectAnimator = GetComponent<CustomNetworkAnimator>();
    }

    public void CallAngelUI()
    {
        if(_angelEffectAnimator == null)
        {
            return;
        }

        _angelEffectAnimator.SetTrigger(GoAngel);
    }
}
