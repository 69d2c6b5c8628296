using System.Collections.Generic;
using Mirror;
using UnityEngine;

/// <summary>
/// 보스의 사망 시 몸체를 터뜨리는 클래스입니다.
/// </summary>
public class BossDeadBodySpawner : NetworkBehaviour
{
    /// <summary>
    /// 몸체가 터지면서 튀어나가는 힘
    /// </summary>
    [SerializeField] float _explosionForce = 3.0f;

    [SerializeField] private Transform _explosionPoint;

    private DeadProductionDirector _deadProductionDirector;
    private LivingEntity _livingEntity;

    private List<BossDeadBodySpawnHolder> _deadBodyPieces = new List<BossDeadBodySpawnHolder>();
    private List<BossDeadEffectHolder> _deadEffectHolders = new List<BossDeadEffectHolder>();

    private void Awake()
    {
        _livingEntity = GetComponentInParent<LivingEntity>();

        // The handlers are hooked up in Awake, so the LivingEntity must sit on this object or a
        // parent from the start.
        _livingEntity.OnDeadAnimationEndEvent += LivingEntity_OnDeadAnimationEndEvent;
        _livingEntity.OnServerDeadEvent += LivingEntity_OnServerDeadEvent;
        _deadProductionDirector = GetComponentInChildren<DeadProductionDirector>();

        // Inactive holders are collected as well, but SpawnEndExplosionDeadBodyPieces later spawns
        // only those whose own object is active at death time.
        _deadBodyPieces.AddRange(GetComponentsInChildren<BossDeadBodySpawnHolder>(includeInactive: true));
        _deadEffectHolders.AddRange(GetComponentsInChildren<BossDeadEffectHolder>(includeInactive: true));
    }

    private void LivingEntity_OnDeadAnimationEndEvent()
    {
        // 서버가 아니면 수행하지 않습니다.
        if (!NetworkServer.active)
        {
            return;
        }

        // 조각난 시체들을 생성해줍니다.
        SpawnEndExplosionDeadBodyPieces();
        // Pieces are spawned on the server through the network pool, while effects are created on
        // each client through the RPC.
        RpcDeadBodyExplosion();
    }

    /// <summary>
    /// 사망 시 절차 애니메이션과 사망 이펙트를 처리하는 이벤트입니다.
    /// </summary>
    /// <param name="attackEvent">사망시킨 어택 이벤트</param>
    protected void LivingEntity_OnServerDeadEvent(AttackEvent attackEvent)
    {
        Vector2 dir = attackEvent.direction.normalized;
        _livingEntity.LastingEffectHolder.Clear();
        // A zero direction would leave the death production with no facing, so it falls back first
        // to the direction away from the attacker, then to the right.
        if (dir == Vector2.zero)
        {
            if (attackEvent.attacker != null)
            {
                dir = ((Vector2)transform.position - attackEvent.attacker.CenterPos).normalized;
            }
            else
            {
                dir = Vector2.right;
            }
        }

        _deadProductionDirector.Direction = dir;
        RpcPlayProduction();
    }

    [ClientRpc]
    private void RpcPlayProduction()
    {
        _deadProductionDirector.PlayProduction();
    }

    [ClientRpc]
    private void RpcDeadBodyExplosion()
    {
        this.SpawnEndEffectAll();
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
        float explosionPointHeight = this._explosionPoint.position.y - this.transform.position.y;

        newEntity.SetHeightInfo(deadBodyPiece.Height);
        newEntity.SetInitialExplosion(explosionPoint, explosionPointHeight, this._explosionForce);
        // The scale mirrors the piece on x when the boss sprite is flipped, so the pieces match
        // the body's facing.
        newEntity.SetScale(new Vector3(_deadProductionDirector.BossBase.BossWatch.ScaleController.IsFlipped ? -1 : 1, 1f, 1f));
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
}


/// <summary>
/// 보스의 시체를 조각내는 과정에서 필요한 데이터를 담는 클래스
/// </summary>
public class BossDeadBodySpawnHolder : MonoBehaviour
{
    /// <summary>
    /// 시체의 프리팹
    /// </summary>
    public BossPiece Prefab;
    public Transform HeightPoint;

    /// <summary>
    /// 시체의 위치와 시체의 높이를 가집니다.
    /// </summary>
    public float Height => HeightPoint.position.y - transform.position.y;


    private void Awake()
    {
        // The holder's sprites only mark a position in the editor and are hidden at run time.
        Util.ForEach(GetComponentsInChildren<SpriteRenderer>(), (renderer) => renderer.enabled = false);
    }
}

/// <summary>
/// 보스 사망 시 생성될 이펙트 프리팹을 들고 있는 클래스
/// </summary>
public class BossDeadEffectHolder : MonoBehaviour
{
    public GameObject EffectPrefab;
}
