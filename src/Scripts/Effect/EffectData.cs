/*
 * Serializable record pairing one status effect with an array of scene transforms.
 */
using System;
using UnityEngine;
using UnityEngine.Serialization;

namespace Scripts.Effect
{
    [Serializable]
    public class EffectData
    {
        public StatusEffect statusEffect;

        [FormerlySerializedAs("positions")]
        public Transform[] transforms;
    }
}
