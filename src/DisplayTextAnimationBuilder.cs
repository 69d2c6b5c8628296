/*
 * Collects text animation objects in order. Build binds each one onto a single DOTween sequence in
 * that order, appends a release of the text at the end, and ties the sequence to the text's
 * destroy token.
 */
using Cysharp.Threading.Tasks;
using DG.Tweening;
using System.Collections.Generic;
using UnityEngine;

public class DisplayTextAnimationBuilder
{
    public void Build(DisplayText displayText)
    {
        Sequence sequence = DOTween.Sequence();
        
        foreach (var animation in _animations)
        {
            animation.Bind(sequence, displayText);
        }
        sequence.AppendCallback(displayText.Release);
        
        sequence.WithCancellation(displayText.destroyCancellationToken);
    }
    
    public DisplayTextAnimationBuilder AddObject(DisplayTextAnimations.TextAnimationObject animation)
    {
        _animations.Add(animation);
        
        return this;
    }
    
    /// <summary>
    /// The order of additions decides the order in which the animations bind to the sequence.
    /// </summary>
    private List<DisplayTextAnimations.TextAnimationObject> _animations = new();
}
