/*
 * Spawns pooled bullets, keeps them findable by their network ID, and mirrors their creation,
 * hits, data and removal to every client. The client that fires a bullet builds it locally first,
 * then sends a command to the server, which relays it as a ClientRpc to all clients. Each RPC
 * handler looks the bullet up by ID, so an ID the client already holds is skipped on creation, and
 * an unknown ID is ignored on hit, sync and destroy. The ID-keyed dictionary and the public list
 * are filled and emptied together.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Cysharp.Threading.Tasks;
using Mirror;
using UnityEngine;
using Random = UnityEngine.Random;

/// <summary>
///     플레이어의 총알을 관리하는 싱글톤 클래스
///     총알 생성, 동기화, 삭제
/// </summary>
[SingletonLifeTime(LifeTime.Scene)]
public class BulletManager : NetworkSingleton<BulletManager>
{
    /// <summary>
    /// Inspector entry that maps a bullet type to the prefab spawned for it.
    /// </summary>
    [Serializable]
    public class BulletPrefab
    {
        public BulletType BulletType;
        public GameObject Prefab;

        public BulletPrefab(BulletType bulletType)
        {
            BulletType = bulletType;
        }
    }

    public List<BulletPrefab> bulletPrefabs = new();
    /// <summary>
    /// Every live bullet keyed by its ID; used to find bullets named in RPCs and to stop duplicate
    /// creation.
    /// </summary>
    private readonly Dictionary<NetworkUuid, Bullet> _playerBullets = new();

    public List<Bullet> Bullets { get; } = new();

    /// <summary>
    /// Every type passed in needs an entry in bulletPrefabs, because List.Find returns null when
    /// nothing matches.
    /// </summary>
    private GameObject GetBulletPrefabByType(BulletType bulletType)
    {
        return bulletPrefabs.Find(x => x.BulletType == bulletType).Prefab;
    }

    [Command(requiresAuthority = false)]
    private void CmdCreateShotGunBullet(Vector3 start, Vector3[] targets, BulletType bulletType, float distance,
        float speed, AttackEvent attackEvent, NetworkUuid[] bulletID, bool randomDist)
    {
        RpcCreateMultipleBullet(start, targets, bulletType, distance, speed, attackEvent, bulletID, randomDist);
    }

    [Command(requiresAuthority = false)]
    private void CmdCreateBullet(Vector3 start, Vector3 target, BulletType bulletType, float distance, float speed,
        AttackEvent attackEvent, NetworkUuid bulletID, bool isNotCreated)
    {
        RpcCreateBullet(start, target, bulletType, distance, speed, attackEvent, bulletID, isNotCreated);
    }

    [ClientRpc]
    private void RpcCreateMultipleBullet(Vector3 start, Vector3[] targets, BulletType bulletType, float distance,
        float speed, AttackEvent attackEvent, NetworkUuid[] bulletID, bool randomDist)
    {
        // The whole volley is skipped when its first ID is already registered, which is the case
        // on the client that fired it.
        if (bulletID.Length != 0 && _playerBullets.ContainsKey(bulletID[0]))
        {
            return;
        }
        CreateMultipleBullets(start, targets, bulletType, distance, speed, attackEvent, bulletID,
            randomDist);
    }

    [ClientRpc]
    private void RpcCreateBullet(Vector3 start, Vector3 target, BulletType bulletType, float distance, float speed,
        AttackEvent attackEvent, NetworkUuid bulletID, bool isNotCreated)
    {
        // Skipped when the ID reports IsOwned, so the firing side does not build the same bullet
        // twice.
        if (bulletID.IsOwned) return;
        CreateBullet(start, target, bulletType, distance, speed, attackEvent, bulletID, isNotCreated: isNotCreated);
    }

    /// <summary>
    /// Builds one bullet per target, relays the volley to the server when the attacker is locally
    /// owned, and returns the new bullets in target order.
    /// </summary>
    public Bullet[] CreateMultipleBullets(Vector3 start, Vector3[] targets, BulletType bulletType,
        float maxDistance, float speed, AttackEvent attackEvent, NetworkUuid[] bulletIDs = null, bool randomDist = true
        , bool isNotCreated = false)
    {
        if (targets.Length == 0)
        {
            return Array.Empty<Bullet>();
        }

        // bulletIDs, when supplied, must be at least as long as targets, since it is indexed by
        // target.
        if (bulletIDs == null)
        {
            bulletIDs = new NetworkUuid[targets.Length];
            for (int i = 0; i < targets.Length; i++)
            {
                bulletIDs[i] = NetworkUuid.Generate();
            }
        }

        if (attackEvent != null && attackEvent.attacker.isOwned)
        {
            CmdCreateShotGunBullet(start, targets, bulletType, maxDistance, speed, attackEvent, bulletIDs, randomDist);
        }

        Bullet bulletPrefab = GetBulletPrefabByType(bulletType).GetComponent<Bullet>();
        // Uses Unity's object null check on the Bullet component of the prefab.
        if (!bulletPrefab)
        {
            throw new NullReferenceException("bulletPrefab");
        }

        List<Bullet> bullets = new(targets.Length);
        for (int index = 0; index < targets.Length; index++)
        {
            var target = targets[index];
            Bullet bullet = PoolManager.Get(bulletPrefab, start);
            bullet.SetAttackEvent(attackEvent);
            bullet.SetSpeed(speed);
            bullet.IsCreatedBullet = !isNotCreated;

            // With randomDist, each pellet's range is drawn from 70% to 100% of maxDistance; for
            // example, 10 gives a value between 7 and 10.
            float distance = randomDist ? Random.Range(maxDistance * 0.7f, maxDistance) : maxDistance;

            bullet.SetMaxDistance(distance);
            bullet.SetStartPosition(start);
            bullet.Fire(target);
            bullet.SetBulletID(bulletIDs[index]);

            if (attackEvent != null)
            {
                // The direction is written into the shared event for each pellet before any copy
                // is made from it.
                attackEvent.direction = (target - start).normalized;

                // A living attacker gets a separate event per bullet, so each pellet has its own
                // critical roll; otherwise every bullet keeps the shared event.
                if (attackEvent.attacker as LivingEntity is { } livingEntity)
                {
                    AttackEvent newAttackEvent = new AttackEvent(attackEvent);
                    AttackEventBuilder.CalculateCritical(ref newAttackEvent, livingEntity);
                    bullet.SetAttackEvent(newAttackEvent);
                }
            }

            // Dictionary.Add throws on a duplicate ID.
            _playerBullets.Add(bulletIDs[index], bullet);
            bullets.Add(bullet);
            OnBulletCreated?.Invoke(bullet);
        }

        Bullets.AddRange(bullets);
        return bullets.ToArray();
    }

    public event Action<Bullet> OnBulletCreated;

    /// <summary>
    /// Builds a single bullet; unless isNotRanged is set, it adds the Ranged flag to the attack
    /// event.
    /// </summary>
    public Bullet CreateBullet(Vector3 start, Vector3 target, BulletType bulletType, float distance, float speed,
        AttackEvent attackEvent, NetworkUuid? bulletID = null, bool isNotRanged = false,
        bool isNotCreated = false)
    {
        bulletID ??= NetworkUuid.Generate();
        // An owned ID is sent on: a server broadcasts the RPC directly, while a client goes
        // through a command.
        if (bulletID.Value.IsOwned)
        {
            if (NetworkServer.active)
            {
                RpcCreateBullet(start, target, bulletType, distance, speed, attackEvent, bulletID.Value, isNotCreated);
            }
            else
            {
                CmdCreateBullet(start, target, bulletType, distance, speed, attackEvent, bulletID.Value, isNotCreated);
            }
        }

        if (attackEvent != null)
        {
            attackEvent.direction = (target - start).normalized;
            if (!isNotRanged) attackEvent.damageType |= DamageType.Ranged;
        }

        var bulletComponent = PoolManager.Get(GetBulletPrefabByType(bulletType), start).GetComponent<Bullet>();

        if (attackEvent == null)
        {
            Debug.Log("attackEvent is null");
        }

        bulletComponent.SetAttackEvent(attackEvent);
        bulletComponent.SetSpeed(speed);
        bulletComponent.IsCreatedBullet = !isNotCreated;
        bulletComponent.SetMaxDistance(distance);
        bulletComponent.SetStartPosition(start);
        bulletComponent.SetBulletID(bulletID.Value);
        bulletComponent.Fire(target);
        // The bullet is registered under its ID so that later hit, sync and destroy RPCs can find
        // it.
        _playerBullets.Add(bulletID.Value, bulletComponent);
        Bullets.Add(bulletComponent);
        OnBulletCreated?.Invoke(bulletComponent);
        return bulletComponent;
    }

    [Command(requiresAuthority = false)]
    public void CmdExecuteBulletHit(NetworkUuid bulletID, AttackEvent attackEvent)
    {
        RpcExecuteBulletHit(bulletID, attackEvent);
    }

    [ClientRpc]
    private void RpcExecuteBulletHit(NetworkUuid bulletID, AttackEvent attackEvent)
    {
        // Hits for bullets this client never created or has already removed are ignored.
        if (!_playerBullets.TryGetValue(bulletID, out var bullet)) return;
        bullet.ExecuteBulletHit(bullet, attackEvent);
    }

    [Command(requiresAuthority = false)]
    public void CmdBulletDataSyncer(NetworkUuid bulletID, Entity entity)
    {
        RpcBulletDataSyncer(bulletID, entity);
    }

    [ClientRpc]
    private void RpcBulletDataSyncer(NetworkUuid bulletID, Entity entity)
    {
        // Applies the received entity data to the bullet, then notifies listeners.
        if (!_playerBullets.TryGetValue(bulletID, out var bullet)) return;
        bullet.Receive(entity);
        OnBulletReceived?.Invoke(bullet);
    }

    public event Action<Bullet> OnBulletReceived;

    /// <summary>
    /// Removal happens only in the RPC, so the calling client releases the bullet when the
    /// broadcast returns to it; nothing is sent when the client is not ready.
    /// </summary>
    public void DestroyBullet(Bullet bullet)
    {
        if (NetworkClient.ready)
        {
            CmdDestroyBullet(bullet.NetworkUuid);
        }
    }

    [Command(requiresAuthority = false)]
    private void CmdDestroyBullet(NetworkUuid bulletID)
    {
        RpcDestroyBullet(bulletID);
    }

    [ClientRpc]
    private void RpcDestroyBullet(NetworkUuid bulletID)
    {
        // Remove returns false for an ID that is already gone, so a repeated destroy does nothing.
        if (!_playerBullets.Remove(bulletID, out var bullet)) return;
        Bullets.Remove(bullet);
        PoolManager.Release(bullet.gameObject);
        OnBulletDestroyed?.Invoke(bullet);
    }

    public Bullet GetBullet(NetworkUuid bulletID)
    {
        // Returns null for an unknown ID.
        return _playerBullets.GetValueOrDefault(bulletID);
    }

    public event Action<Bullet> OnBulletDestroyed;
}
