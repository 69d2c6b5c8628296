/*
 * Adds a sideways sine sway to the base movement, with per-bullet wave settings and speed.
 */
using UnityEngine;

public class WaveBullet : Bullet
{
    [SerializeField]
    private Vector2 waveAmplitudeRange = new Vector2(0.03f, 0.05f);

    [SerializeField]
    private Vector2 waveFrequencyRange = new Vector2(14f, 16f);

    private float waveFrequency;

    private float waveAmplitude;

    public override void OnSpawned()
    {
        base.OnSpawned();

        // Seeding with SubId gives every peer the same values, as long as the draws stay in this
        // order: frequency, amplitude, then speed.
        System.Random localRandom = new System.Random((int)NetworkUuid.SubId);

        waveFrequency = (float)localRandom.NextDouble() * (waveFrequencyRange.y - waveFrequencyRange.x) + waveFrequencyRange.x;
        waveAmplitude = (float)localRandom.NextDouble() * (waveAmplitudeRange.y - waveAmplitudeRange.x) + waveAmplitudeRange.x;
        // Speed falls within 2 of OriginalSpeed, for example 8 to 12 for a speed of 10.
        Speed = (float)localRandom.NextDouble() * ((OriginalSpeed + 2f) - (OriginalSpeed - 2f)) + (OriginalSpeed - 2f);
    }

    protected override void MoveAndCheck()
    {
        base.MoveAndCheck();

        Transform tr = transform;

        // This is a per-frame offset whose phase comes from global Time.time.
        tr.position += tr.up * (Mathf.Sin(Time.time * waveFrequency) * waveAmplitude);
    }
}
