/*
 * A one-dimensional damped spring stepped with semi-implicit Euler. Update pushes velocity toward
 * target by strength times distance, subtracts damper times velocity, then moves value by the new
 * velocity. Example: target 0, value 0, velocity 5, damper 2 and deltaTime 0.1 give velocity 4 and
 * value 0.4.
 */
using UnityEngine;

public class Spring
{
    private float strength;
    private float damper;
    private float target;
    private float velocity;
    private float value;

    public void Update(float deltaTime)
    {
        float direction = target - value >= 0 ? 1 : -1;
        float force = (Mathf.Abs(target - value) * strength);
        velocity += (force * direction - velocity * damper) * deltaTime;
        value += velocity * deltaTime;
    }

    public void Reset()
    {
        velocity = 0;
        value = 0;
    }

    public void SetValue(float value)
    {
        this.value = value;
    }

    public void SetTarget(float target)
    {
        this.target = target;
    }

    public void SetDamper(float damper)
    {
        this.damper = damper;
    }

    public void SetStrength(float strength)
    {
        this.strength = strength;
    }

    public float Value => value;

    public void SetVelocity(float velocity)
    {
        this.velocity = velocity;
    }
}
