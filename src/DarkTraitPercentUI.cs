/*
 * Shows a DarkTrait's mission progress as a percentage whenever Data is set, and clears the text
 * for any other trait or null.
 */
using System;
using R3;
using R3.Triggers;
using TMPro;
using Traits;
using UnityEngine;

public class DarkTraitPercentUI : MonoBehaviour
{
    [SerializeField] private TMP_Text text;
    
    private IDisposable _disposable;
    public readonly ReactiveProperty<Trait> Data = new(null);

    private void Awake()
    {
        Data.Subscribe(SetTrait)
            .AddTo(this);
    }
    
    private void SetTrait(Trait trait)
    {
        // Ends the previous trait's text binding so that only the current trait writes to the
        // label.
        _disposable?.Dispose();
        
        if (trait is DarkTrait t)
        {
            // Progress of 0.456 shows as "46%"; a value of 1.2 becomes 120 and is capped at
            // "100%".
            _disposable = t.MissionProgress
                .Select(x => x * 100)
                .Select(x => $"{Mathf.Min(x, 100):F0}%")
                .SubscribeToText(text);
        }
        else
        {
            text.text = string.Empty;
        }
    }
}
