/*
 * A flame bullet, carried by the base movement, sweeps a line across its heading that widens with
 * the distance travelled, and damages what that line crosses. SetAttackEvent turns the damage into
 * a Life count. OnCollision spends one Life per new target, on the server only. OnSpawned clears
 * the hit list.
 */
using System.Collections.Generic;
using Mirror;
using UnityEngine;

public class FlameThrowerBullet : Bullet, IPoolable, IPoolSpawn, IPoolDespawn
{
    [SerializeField] private float width;


    private readonly List<IDamageTaker> TriggeredCollider2D = new();

    private Vector2 pos1;
    private Vector2 pos2;

    private float baseDamage;

    private readonly List<RaycastHit2D> _raycastHit2Ds = new();

    protected override void Update()
    {
        base.Update();
        // The half-length is distance travelled / maxDistance * width / 2. With width 2 at half of
        // maxDistance, the line runs 0.5 to either side of the bullet, 1 in all.
        pos2 = transform.up *
               (Vector2.Distance(transform.position, StartPosition) / maxDistance * width / 2);
        pos1 = -pos2;
        pos1 += (Vector2)transform.position;
        pos2 += (Vector2)transform.position;
        Physics2D.Linecast(pos1, pos2, new ContactFilter2D(), _raycastHit2Ds);
        foreach (RaycastHit2D rayCol in _raycastHit2Ds)
        {
            IDamageTaker damageTaker = rayCol.collider.GetComponent<IDamageTaker>();
            if (Life <= 0)
            {
                return;
            }
            
            attackEvent.position = rayCol.point;
            OnCollision(damageTaker);
        }
    }

    protected override void OnCollision(IDamageTaker other)
    {
        if (!IsCreatedBullet)
        {
            return;
        }
        // Each target is hit only once between spawns.
        if (TriggeredCollider2D.Contains(other))
        {
            return;
        }

        Entity that = other as Entity;
        if (attackEvent.attacker == that)
        {
            return;
        }

        if (that == null)
        {
            return;
        }

        if (!attackEvent.attacker.CanAttack(that))
        {
            return;
        }

        if (!NetworkServer.active)
        {
            return;
        }

        TriggeredCollider2D.Add(other);
        GameObject target = that.gameObject;

        if (target && target.activeSelf)
        {
            AttackThis(other);
        }

        Life--;
        BulletHitTrigger();

        if (Life <= 0)
        {
            DestroyBullet();
        }
    }

    public override void SetAttackEvent(AttackEvent attackEvent)
    {
        base.SetAttackEvent(attackEvent);
        baseDamage = attackEvent.damage;
        Life = GetLifeFromDamage(baseDamage);
    }

    private static int GetLifeFromDamage(float damage)
    {
        // Life is ceil(log2(damage)): damage 10 or 16 gives 4 targets and 17 gives 5. A damage of
        // 1 or less gives zero or less.
        return Mathf.CeilToInt(Mathf.Log(damage, 2));
    }

    public override void OnSpawned()
    {
        base.OnSpawned();
        _isCreatePenetratingEffect = false;
        TriggeredCollider2D.Clear();
    }
}
