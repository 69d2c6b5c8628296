/*
 * Makes every child particle system, including inactive ones, run on unscaled time so they ignore
 * the time scale.
 */
using UnityEngine;

public class ParticleIgnoreTimeScale : MonoBehaviour
{
    private void Awake()
    {
        var allParticles = GetComponentsInChildren<ParticleSystem>(true);
        foreach (var particle in allParticles)
        {
            var main = particle.main;
            main.useUnscaledTime = true;
        }
    }
}
