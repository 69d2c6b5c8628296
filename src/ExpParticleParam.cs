/*
 * A tuning asset for exp particle motion: force curve, spread strength and timing, homing force
 * and velocity blend speed.
 */
using UnityEngine;

[CreateAssetMenu(fileName = "ParticleParam", menuName = "ExpOrb/ParticleParam")]
public class ExpParticleParam : ScriptableObject
{
    public AnimationCurve forceCurve;
    public Vector2 distanceRange;

    public float spreadDuration = 0.1f;
    public float spreadTowardForce = 3.3f;
    public float towardForce = 10f;
    public float towardLerpSpeed = 2f;
}
