/*
 * Holds tuning values for a necromancy spawn: drop and jump curves, both easing from 0 to 1 by
 * default, spawn and drop durations, and spawn height.
 */
using UnityEngine;
using UnityEngine.Serialization;

namespace Traits
{
    [CreateAssetMenu(fileName = "NecromancyParameter", menuName = "SO/Trait/NecromancyParameter")]
    public class NecromancyParameter : ScriptableObject
    {
        public AnimationCurve DropCurve = AnimationCurve.EaseInOut(0f, 0f, 1, 1);
        /// <summary>
        /// Keeps values saved under the old field name HeightCurve.
        /// </summary>
        [FormerlySerializedAs("HeightCurve")] public AnimationCurve JumpCurve = AnimationCurve.EaseInOut(0f, 0f, 1, 1);
        public float SpawnDuration = 0.5f;
        public float DropDuration = 0.1f;
        public float SpawnHeight = 1;
    }
}
