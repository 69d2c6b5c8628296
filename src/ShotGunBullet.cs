/*
 * A shotgun pellet that flies until it passes maxDistance or uses up its Life, hitting each target
 * at most once. Either end runs DieAsync, which lets the trail fade, hides the pellet and
 * deactivates it. Only the peer whose local id matches the bullet's PlayerId returns it to
 * BulletManager.
 */
using Cysharp.Threading.Tasks;
using Mirror;
using UnityEngine;

public class ShotGunBullet : Bullet
{
    /// <summary>
    /// Set first in DieAsync, so Update stops moving the pellet and does not start DieAsync again.
    /// </summary>
    private bool _isDie;

    private SpriteRenderer _spriteRenderer;
    private TrailRenderer _trailRenderer;

    private void Awake()
    {
        _trailRenderer = GetComponent<TrailRenderer>();
        _spriteRenderer = GetComponent<SpriteRenderer>();
    }

    protected override void Update()
    {
        if (_isDie)
        {
            return;
        }

        DistanceCheck();
        MoveAndCheck();
    }

    protected override void DistanceCheck()
    {
        if (Vector2.Distance(transform.position, StartPosition) > maxDistance)
        {
            DieAsync().Forget();
        }
    }

    protected override void OnCollision(IDamageTaker other)
    {
        if (!IsCreatedBullet)
        {
            return;
        }

        Entity target = other as Entity;

        if (attackEvent.attacker == target)
        {
            return;
        }

        if (target == null)
        {
            return;
        }

        if (!attackEvent.attacker.CanAttack(target))
        {
            return;
        }

        // A player's pellet is handled only on the client that owns that player; any other
        // attacker's pellet is handled only on the server.
        if (attackEvent.attacker is not global::Player || !attackEvent.attacker.isOwned)
        {
            if (attackEvent.attacker is global::Player || !NetworkServer.active)
            {
                return;
            }
        }

        if (target is LivingEntity { IsDead: true })
        {
            return;
        }

        // DamagedTarget stops a pellet that passes through a target from hitting the same object
        // twice.
        if (DamagedTarget.Contains(target.gameObject))
        {
            return;
        }

        AttackThis(other);

        Life--;

        BulletHitTrigger();

        DamagedTarget.Add(target.gameObject);

        if (Life <= 0)
        {
            DieAsync().Forget();
        }
    }

    public override void Fire(Vector2 target)
    {
        gameObject.SetActive(true);
        TargetPosition = target;
        transform.LookAt2D(TargetPosition);

        _isDie = false;

        // Fire does not call base.Fire. Clearing the trail keeps it from drawing a streak from the
        // pellet's previous position.
        _trailRenderer.Clear();
        _trailRenderer.enabled = true;
        _spriteRenderer.enabled = true;
    }

    private async UniTask DieAsync()
    {
        _isDie = true;

        // Waiting for the trail's time lets the trail finish fading before the pellet is hidden.
        await UniTask.WaitForSeconds(_trailRenderer.time, cancellationToken: destroyCancellationToken);

        _spriteRenderer.enabled = false;
        _trailRenderer.enabled = false;
        _trailRenderer.Clear();

        await UniTask.WaitForSeconds(0.1f, cancellationToken: destroyCancellationToken);

        if (PlayerManager.LocalId == NetworkUuid.PlayerId)
        {
            BulletManager.Instance.DestroyBullet(this);
        }

        gameObject.SetActive(false);
    }
}
