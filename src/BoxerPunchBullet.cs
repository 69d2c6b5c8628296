/*
 * A punch bullet that damages each target at most once per spawn and plays _pangEffect on every
 * new hit. SetDirection picks the left or right sprite. OnSpawned clears the hit list, resets the
 * penetrating-effect flag and sets Life to 100 for the reused bullet.
 */
using System.Collections.Generic;
using UnityEngine;

public class BoxerPunchBullet : Bullet
{
    private readonly List<IDamageTaker> _triggeredEntity = new List<IDamageTaker>();
    
    public void SetDirection(bool isRight)
    {
        BulletSpriteRenderer.sprite = isRight ? _rightSprite: _leftSprite;
    }

    [SerializeField] private Sprite _leftSprite;
    [SerializeField] private Sprite _rightSprite;
    [SerializeField] protected ParticleSystem _pangEffect;

    protected override void AttackThis(IDamageTaker target)
    {
        // Repeated contacts with an already-hit target do nothing.
        if (_triggeredEntity.Contains(target))
        {
            return;
        }

        _triggeredEntity.Add(target);
        base.AttackThis(target);
        _pangEffect.Play();
    }

    public override void OnSpawned()
    {
        base.OnSpawned();
        _triggeredEntity.Clear();
        _isCreatePenetratingEffect = false;
        Life = 100;
    }
}
