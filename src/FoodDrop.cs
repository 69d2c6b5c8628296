/*
 * Drops FoodAmount food items one at a time, DropInterval seconds apart, at random world positions
 * or at a random available player's position. The loop picks each spot, and RpcSpawn spawns the
 * pooled food on clients, linking it to BossBase when set.
 */
using Cysharp.Threading.Tasks;
using Mirror;
using UnityEngine;

public class FoodDrop : NetworkBehaviour
{
    [SerializeField] protected int FoodAmount;
    [SerializeField] private float _targetingAttackChance = 0.3f;  // 플레이어의 위치에 공격할 확률
    [SerializeField] protected EaterFood FoodPrefab;
    [SerializeField] protected float DropInterval;

    [HideInInspector] public BossBase BossBase;

    public void DropFood()
    {
        DropAsync().Forget();
    }

    private async UniTask DropAsync()
    {
        for (int i = 0; i < FoodAmount; i++)
        {
            var dropPosition = WorldBound.GetRandomPosition();

            // A player is targeted when Random.value exceeds _targetingAttackChance, so about 70
            // percent of drops with the default 0.3.
            if (_targetingAttackChance < Random.value)
            {
                var targetPlayer = PlayerManager.GetAvailablePlayers().RandomPick();
                if (targetPlayer != null)
                    dropPosition = targetPlayer.transform.position;
            }

            RpcSpawn(dropPosition);

            if (i < FoodAmount - 1) // 마지막이 아니면
            {
                await UniTask.Delay((int)(DropInterval * 1000));
            }
        }
    }

    [ClientRpc]
    void RpcSpawn(Vector3 dropPosition)
    {
        var foodEntity = PoolManager.Get(FoodPrefab, dropPosition);
        if (BossBase == null)
            return;
        foodEntity.BossInit(BossBase);
    }
}
