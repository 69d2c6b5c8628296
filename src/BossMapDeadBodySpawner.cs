/*
 * Breaks a map-placed boss body into pooled pieces and death effects when asked to. Explode does
 * its work only on the server. It takes a BossPiece from the pool at each active holder's
 * position, then sends an RPC so each client creates the death effects and hides the listed
 * objects. Awake gathers the holders once, inactive ones included, and the activeSelf check at
 * explosion time decides which of them spawn. Both pool hooks turn the hidden objects back on, so
 * a reused instance starts whole.
 */
using System.Collections.Generic;
using Mirror;
using UnityEngine;

/// <summary>
/// 보스의 사망 시 몸체를 터뜨리는 클래스입니다.
/// </summary>
public class BossMapDeadBodySpawner : NetworkBehaviour, IPoolable, IPoolSpawn, IPoolDespawn
{
    [SerializeField] private Transform _explosionPoint;

    /// <summary>
    /// 몸체가 터지면서 튀어나가는 힘
    /// </summary>
    [SerializeField] float _explosionForce = 3.0f;

    private List<BossDeadBodySpawnHolder> _deadBodyPieces = new List<BossDeadBodySpawnHolder>();
    private List<BossDeadEffectHolder> _deadEffectHolders = new List<BossDeadEffectHolder>();

    /// <summary>
    /// Objects hidden when the body explodes on clients, and shown again by OnSpawned and
    /// OnDespawned.
    /// </summary>
    [SerializeField] private List<GameObject> _deActiveObjects = new List<GameObject>();

    private void Awake()
    {
        _deadBodyPieces.AddRange(GetComponentsInChildren<BossDeadBodySpawnHolder>(includeInactive: true));
        _deadEffectHolders.AddRange(GetComponentsInChildren<BossDeadEffectHolder>(includeInactive: true));
    }

    public void Explode()
    {
        // 서버가 아니면 수행하지 않습니다.
        if (!NetworkServer.active)
        {
            return;
        }

        // 조각난 시체들을 생성해줍니다.
        SpawnEndExplosionDeadBodyPieces();
        // The pieces come from the pool call on the server, while the effects and hiding of
        // objects reach every client through this RPC.
        RpcDeadBodyExplosion();
    }

    [ClientRpc]
    private void RpcDeadBodyExplosion()
    {
        this.SpawnEndEffectAll();
        foreach (GameObject deActiveObject in _deActiveObjects)
        {
            deActiveObject.SetActive(false);
        }
    }

    /// <summary>
    /// 보스 사망 이후의 조각난 시체들을 생성합니다.
    /// BossDeadBodySpawnHandler에 적용된 값들과 BossDeadBodySpawner에 적용된 값으로 생성합니다.
    /// </summary>
    public void SpawnEndExplosionDeadBodyPieces()
    {
        foreach (BossDeadBodySpawnHolder deadBodyPiece in _deadBodyPieces)
        {
            //활성화 된 것들만 출력
            if (deadBodyPiece.gameObject.activeSelf)
            {
                SpawnEndExplosionDeadBodyPiece(deadBodyPiece);
            }
        }
    }

    private void SpawnEndExplosionDeadBodyPiece(BossDeadBodySpawnHolder deadBodyPiece)
    {
        BossPiece newEntity = NetworkPoolManager.Get<BossPiece>(deadBodyPiece.Prefab,
            deadBodyPiece.transform.position, Quaternion.identity);
        
        Vector3 explosionPoint = this.transform.position;
        // The explosion point's height above this object's pivot, e.g. a point at y=5 with the
        // pivot at y=3 gives 2.
        float explosionPointHeight = this._explosionPoint.position.y - this.transform.position.y;

        // Only pieces that rotate toward their movement direction take this object's local scale,
        // so a mirrored spawner with x=-1 mirrors them.
        if (newEntity.CurRotationMode == BossPiece.RotationMode.ToMovementDirection)
        {
            newEntity.SetScale(this.transform.localScale);
        }
        newEntity.SetHeightInfo(deadBodyPiece.Height);
        newEntity.SetInitialExplosion(explosionPoint, explosionPointHeight, this._explosionForce);
    }

    /// <summary>
    /// 보스가 사망했을 때 생성되는 사망 이펙트를 생성합니다.
    /// BossDestroyEffectPointHandler에서 정보 리스트를 가져와 생성합니다.
    /// </summary>
    public void SpawnEndEffectAll()
    {
        foreach (BossDeadEffectHolder effectHolder in _deadEffectHolders)
        {
            SpawnEndEffect(effectHolder);
        }
    }

    /// <summary>
    /// 보스가 사망했을 때 생성되는 사망 이펙트를 생성합니다.
    /// </summary>
    /// <param name="deadEffectHolder"></param>
    private void SpawnEndEffect(BossDeadEffectHolder deadEffectHolder)
    {
        EffectManager.Instance.CreateEffect(deadEffectHolder.EffectPrefab, deadEffectHolder.transform.position,
            Quaternion.identity);
    }

    public void OnSpawned()
    {
        foreach (GameObject deActiveObject in _deActiveObjects)
        {
            deActiveObject.SetActive(true);
        }
    }

    /// <summary>
    /// The same reset as OnSpawned, so an instance sent back to the pool does not keep its objects
    /// hidden.
    /// </summary>
    public void OnDespawned()
    {
        foreach (GameObject deActiveObject in _deActiveObjects)
        {
            deActiveObject.SetActive(true);
        }
    }
}
