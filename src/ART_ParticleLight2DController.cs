/*
 * Makes a Light2D follow its particle system, also in edit mode. While the system plays, the light
 * is enabled, takes the color of the first particle and scales its captured radius by the system's
 * x world scale. When the system stops or has no live particles, Initialize restores the captured
 * radius and color once and disables the light. Otherwise, Initialize lazily finds both
 * components, grows the particle buffer to maxParticles and records the light's current radius and
 * color as the baseline.
 */
using UnityEngine;
using UnityEngine.Rendering.Universal;

[RequireComponent(typeof(ParticleSystem))]
[RequireComponent(typeof(Light2D))]
[ExecuteInEditMode]
public class ART_ParticleLight2DController : MonoBehaviour
{
    Light2D m_light2d = null;
    ParticleSystem m_ParticleSystem = null;
    /// <summary>
    /// A reused buffer that Initialize grows to maxParticles, so GetParticles can copy every live
    /// particle.
    /// </summary>
    ParticleSystem.Particle[] m_Particles = new ParticleSystem.Particle[0];
    float initialLightRadius;
    Color initialLightColor;
    /// <summary>
    /// Set while playing so that the next Initialize restores the baseline exactly once.
    /// </summary>
    bool needReset;

    void Start()
    {
        Initialize();
    }

    void LateUpdate()
    {
        // If either component is missing, this frame only initializes.
        if (!m_light2d || !m_ParticleSystem)
        {
            Initialize();
            return;
        }

        if (m_ParticleSystem.isPlaying)
        {
            needReset = true;
            m_light2d.enabled = true;

            int numParticlesAlive = m_ParticleSystem.GetParticles(m_Particles);
            // No live particles yet: needReset was just set, so Initialize restores the baseline
            // and turns the light off.
            if (numParticlesAlive == 0)
            {
                Initialize();
                return;
            }

            // Only handle simplest situations.
            for (int i = 0; i < numParticlesAlive; i++)
            {
                // The radius scales with the x world scale; for example, a captured radius of 2
                // with lossyScale.x 1.5 gives 3.
                m_light2d.color = m_Particles[0].GetCurrentColor(m_ParticleSystem);
                m_light2d.pointLightOuterRadius = initialLightRadius * m_ParticleSystem.transform.lossyScale.x;
            }
        }
        else
        {
            Initialize();
        }
    }

    void Initialize()
    {
        if (m_light2d == null)
        {
            m_light2d = GetComponent<Light2D>();
        }
        if (m_ParticleSystem == null)
        {
            m_ParticleSystem = GetComponent<ParticleSystem>();
        }
        if (m_Particles == null || m_Particles.Length < m_ParticleSystem.main.maxParticles)
        {
            m_Particles = new ParticleSystem.Particle[m_ParticleSystem.main.maxParticles];
        }
        if (needReset)
        {
            m_light2d.pointLightOuterRadius = initialLightRadius;
            m_light2d.color = initialLightColor;
            m_light2d.enabled = false;
            needReset = false;
        }
        // A reset has just written the baseline back, so these only change when the light was
        // edited while the system was not playing.
        if (m_light2d.pointLightOuterRadius != initialLightRadius)
        {
            initialLightRadius = m_light2d.pointLightOuterRadius;
        }
        if (m_light2d.color != initialLightColor)
        {
            initialLightColor = m_light2d.color;
        }
    }
}
