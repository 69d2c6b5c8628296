using UnityEngine;

/// <summary>
/// A particle effect that emits from the shape of a sprite (a weapon's glint or aura): every
/// particle system under it takes the given sprite renderer as its emission shape.
/// </summary>
public class SpriteRendererParticle : MonoBehaviour
{
    public void SetShapeSpriteRenderer(SpriteRenderer spriteRenderer)
    {
        foreach (var particle in GetComponentsInChildren<ParticleSystem>(true))
        {
            ParticleSystem.ShapeModule shape = particle.shape;
            shape.spriteRenderer = spriteRenderer;
        }
    }
}
