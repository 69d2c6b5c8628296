/*
 * Serializable shake settings for duration, strength, vibrato and randomness, defaulting to 0.4,
 * 3, 5 and 90; the constructor sets all four.
 */
using System;

using UnityEngine;



[Serializable]

public class ShakeParameter

{

    [field: SerializeField] public float Duration { get; set; } = 0.4f;



    [field: SerializeField] public float Strength { get; set; } = 3f;



    [field: SerializeField] public int Vibrato { get; set; } = 5;



    [field: SerializeField] public float Randomness { get; set; } = 90f;



    public ShakeParameter(float duration, float strength, int vibrato, float randomness)

    {

        Duration = duration;

        Strength = strength;

        Vibrato = vibrato;

        Randomness = randomness;

    }

}
