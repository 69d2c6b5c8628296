using CyvaVan.Data;
using Data;
using Mirror;
using UnityEngine;

/// <summary>
/// A monster that bursts where it stands when it attacks: an explosion of its attack damage over
/// Data.AttackScale against its attack targets, and then it dies.
/// </summary>
public class BangSnapAttack : Attack, IWithData<MonsterEntity>
{
    private MonsterEntity _data;

    public MonsterEntity Data
    {
        get => _data ??= Database.Search<MonsterEntity>(CurrentEntity.Data.Id);
        set => _data = value;
    }

    protected override void OnAttack(Vector2 direction)
    {
        if (!NetworkServer.active) return;
        NetworkSingleton<ExplosionManager>.Instance.CreateExplosion(CurrentEntity, CurrentEntity.CenterPos,
            CurrentEntity.Stat.AttackDamage.Value, Data.AttackScale, CurrentEntity.AttackTargets);
        CurrentEntity.RpcOnDead();
    }
}
