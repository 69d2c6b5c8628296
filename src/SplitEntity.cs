/*
 * On server-side death with an attacker, drops splitCount entities chosen by weight from
 * splitDatas at splitTransform, each pushed in a random direction at splitDistance, and raises
 * OnSplit for every one created.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

/// <summary>
/// 개체가 죽을 시 분열하여 평범한 개체로 생성되게 하는 스크립트
/// </summary>
public class SplitEntity : LivingEntityComponent
{
    [SerializeField]
    private List<SplitData> splitDatas = new();
    [SerializeField]
    private Transform splitTransform;
    [SerializeField]
    private float splitCount = 2;
    [SerializeField]
    private float splitDistance = 1;

    private float _totalWeight;
    public event System.Action<LivingEntity> OnSplit;

    protected override void Awake()
    {
        base.Awake();
        CurrentEntity.OnServerDeadEvent += Split;

        // Computed once at Awake, so later edits to splitDatas do not change the draw range.
        _totalWeight = splitDatas.Sum(x => x.weight);
        if (splitTransform == null)
            splitTransform = transform;
    }

    private void Split(AttackEvent attackEvent)
    {
        // Deaths without an attacker produce no split.
        if (attackEvent.attacker == null) return;

        // splitCount is a float, so a value of 2.5 runs i = 0, 1, 2 and produces three splits.
        for (int i = 0; i < splitCount; i++)
        {
            // Weighted pick: with weights 1 and 3, a draw of 2 leaves 1 after the first entry and
            // -2 after the second, so the second is chosen; a draw of exactly 0 picks the first.
            float randomWeight = Random.Range(0, _totalWeight);
            foreach (var splitData in splitDatas)
            {
                randomWeight -= splitData.weight;
                if (randomWeight <= 0)
                {
                    var randomAngle = Random.Range(0f, 360f);
                    // The angle is converted to radians for Cos and Sin, giving an offset on a
                    // circle of radius splitDistance.
                    float x = splitDistance * Mathf.Cos(randomAngle * Mathf.Deg2Rad);
                    float y = splitDistance * Mathf.Sin(randomAngle * Mathf.Deg2Rad);
                    Vector2 randomDirection = new Vector2(x, y);

                    var entity = MonoSingleton<EntityManager>.Instance.DropEntity(splitData.entity, splitTransform.position, randomDirection, .5f, .3f);
                    OnSplit?.Invoke(entity);
                    break;
                }
            }
        }
    }

    [System.Serializable]
    private struct SplitData
    {
        public Entity entity;
        public float weight;
    }
}
