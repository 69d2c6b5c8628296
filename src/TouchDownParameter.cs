using UnityEngine;

/// <summary>
/// Tuning values for touch-down jumps. Both curves default to a 0→1 ease-in-out over unit time.
/// </summary>
[CreateAssetMenu(fileName = "TouchDownParameter", menuName = "SO/TouchDownParameter")]
public class TouchDownParameter : ScriptableObject
{
    public float jumpHeight = 0.5f; // Max height of the jump

    public float dotProductMultiplier = 0.5f; // Multiplier for the dot product

    public float rollAnimMultiplier = 0.6f;

    public float rollDistanceAddition = 1.5f;

    public float touchDownDuration = 0.25f; // Duration of the jump

    public float durationMagnitudeMultiplier = 0.5f;
    public float heightMagnitudeMultiplier = 0.5f;

    public AnimationCurve jumpUpCurve = AnimationCurve.EaseInOut(0, 0, 1, 1); // Velocity curve for up phase
    public AnimationCurve jumpDownCurve = AnimationCurve.EaseInOut(0, 0, 1, 1); // Velocity curve for down phase
}
