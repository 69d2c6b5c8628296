/*
 * A bullet flies straight along its facing while a separate height rises and falls under gravity,
 * bouncing lower and slower at each touchdown until it ends. Fire sets the facing, may raise Speed
 * from the player's own motion, resets the bounce state and runs one Update at once. Each Update
 * applies gravity and moves and tests hits through MoveAndCheck. It then places the shadow below
 * the sprite by the current height and tilts the sprite along its combined motion.
 */
using UnityEngine;

public class GravityBullet : Bullet
{
    [SerializeField] private Transform _bulletSpriteRenderer;
    [SerializeField] private Transform _shadowSpriteRenderer;
    public float CurrentYVelocity
    {
        get => _yVelocity;
    }

    public Transform BulletSpriteRenderer
    {
        get => _bulletSpriteRenderer;
    }

    public Transform ShadowSpriteRenderer
    {
        get => _shadowSpriteRenderer;
    }

    [SerializeField] private float _height;
    private float _currentHeight;

    [SerializeField] private float _gravity = -9.8f;
    [SerializeField] private float _yBound = 1;


    private float _yVelocity;
    private float _currentYBound;

    private Vector2 _originDir;

    private bool _isEnd = false;

    [SerializeField] private float _rotateOffset;
    
    public void SetYVelocity(float yVelocity)
    {
        _yVelocity = yVelocity;
    }

    protected override void Update()
    {
        if (_isEnd)
        {
            return;
        }

        _yVelocity += _gravity * Time.deltaTime;

        MoveAndCheck();
        Vector3 xMove = (Speed) * transform.right;
        _shadowSpriteRenderer.transform.position = 
            _bulletSpriteRenderer.transform.position + new Vector3(0, -_currentHeight, 0);
        // The root climbs with the height, so the shadow, offset down by _currentHeight, stays on
        // the ground path.
        transform.position += new Vector3(0, _yVelocity * Time.deltaTime, 0);
        // For mirrored shots the offset is negated and 180 degrees is added, so the sprite faces
        // the way it flies.
        float facingAngleOffset = (_isRight ? 1 : -1) * _rotateOffset + (_isRight ? 0 : 180);
        _currentHeight += _yVelocity * Time.deltaTime;
        Quaternion targetRotationBullet = Quaternion.Euler(0f, 0f,
             Mathf.Atan2(_yVelocity + xMove.y, xMove.x) * Mathf.Rad2Deg + facingAngleOffset);
        _bulletSpriteRenderer.transform.rotation = targetRotationBullet;
        Quaternion targetRotationShadow = Quaternion.Euler(0f, 0f,
            Mathf.Atan2(_originDir.y, _originDir.x)
            * Mathf.Rad2Deg + facingAngleOffset);
        _shadowSpriteRenderer.transform.rotation = targetRotationShadow;
        if (_currentHeight <= 0 && _yVelocity < 0)
        {
            //bounce
            _yVelocity = _currentYBound;
            // Each bounce relaunches at the stored bound, then the bound and Speed both shrink.
            // Normally they divide by 3, so a _yBound of 1 bounces at 1, 0.33 and 0.11 and ends on
            // the third. With Trait_Skimming they divide by 1.2, which gives 13 bounces.
            if (Player != null && Player.TraitHolder.IsHaveTrait("Trait_Skimming"))
            {
                _currentYBound /= 1.2f;
                Speed /= 1.2f;
            }
            else
            {
                _currentYBound /= 3;
                Speed /= 3;
            }
            if (_currentYBound < 0.1f)
            {
                End();
            }
        }
    }

    protected override void MoveAndCheck()
    {
        Transform trans = transform;
        Vector3 prePos = trans.position;
        Vector3 nextPos = prePos + trans.right * Speed * Time.deltaTime;
        // The linecast spans the whole step before the move, so a collider between this frame's
        // two positions is still found.
        RaycastHit2D hit = Physics2D.Linecast(trans.position, nextPos, LayerMask);
        trans.position += trans.right * Speed * Time.deltaTime;
        if (hit)
        {
            Entity entity = MonoSingleton<EntityManager>.Instance.GetEntityByCollider(hit.collider);
            if (entity is IDamageTaker damageTaker && entity != null 
                                                   && attackEvent.attacker != null &&
                                                   attackEvent.attacker.CanAttack(entity))
            {
                if (entity is LivingEntity { IsDead: true })
                {
                    return;
                }
                attackEvent.position = hit.point;
                OnCollision(damageTaker);
            }
        }
    }

    public override void SetSpeed(float speed)
    {
        base.SetSpeed(speed);
    }

    public override void Fire(Vector2 target)
    {
        base.Fire(target);
        Vector2 targetToDir = target - (Vector2)transform.position;
        _isRight = targetToDir.x > 0;
        transform.localScale = new Vector3(_isRight ? 1 : -1, 1, 1);
        _originDir = transform.right;
        if (Player != null)
        {
            // A player's throw inherits 80% of the rolling or walking velocity, and Speed becomes
            // the larger of its own and the combined magnitude. At Speed 5, moving with the throw
            // at 5 gives 9; moving against it leaves 5.
            Vector2 inheritedVelocity =
                0.8f * (Player.State.HasState(PlayerState.Roll)
                        ? Player.PlayerRoll.RollingVelocity : Player.Move.Rigidbody2D.linearVelocity);
            Vector2 originVelocity = Speed * _originDir;
            Speed = Mathf.Max(originVelocity.magnitude, (inheritedVelocity + originVelocity).magnitude);
        }

        _currentYBound = _yBound;
        _isEnd = false;
        _yVelocity = 0.6f;
        _currentHeight = _height;
        Update();
    }

    private void End()
    {
        DestroyBullet();
    }

    private bool _isRight = true;
}
