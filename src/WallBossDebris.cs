/*
 * Turns a sprite into a particle burst: the sprite is drawn by the parent's renderer, and
 * GoDebrisParticle hides that renderer and emits particles that use the sprite, sized to its world
 * width.
 */
using UnityEngine;

public class WallBossDebris : MonoBehaviour {
	private ParticleSystem _particleSystem;
	private SpriteRenderer _spriteRenderer;

	private void Awake() {
		// Reads the sprite renderer from the parent, so this component must sit on a child of a
		// sprite object.
		_spriteRenderer = transform.parent.GetComponent<SpriteRenderer>();
		_particleSystem = GetComponent<ParticleSystem>();
	}

	public void GoDebrisParticle() {
		ParticleSystem.MainModule main = _particleSystem.main;
		// Width in world units, for example a 64 pixel wide sprite at 32 pixels per unit gives a
		// start size of 2.
		main.startSize = new ParticleSystem.MinMaxCurve(_spriteRenderer.sprite.rect.width / _spriteRenderer.sprite.pixelsPerUnit);
		_particleSystem.textureSheetAnimation.SetSprite(0, _spriteRenderer.sprite);
		_spriteRenderer.enabled = false;
		_particleSystem.Play();
	}
}
