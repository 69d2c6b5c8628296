using System;
using CyvaVan.Data;
using Mirror;
using UnityEngine;

/// <summary>
/// The sorcerer boss. Its floor skills warn a spot and then call SpawnFloorAttack, which raises a
/// damaging floor on every client, drawn with the look picked by the skill's id.
/// </summary>
public class Sorcerer : BossBase
{
    [Serializable]
    public struct FloorAttackLook
    {
        public Sprite Sprite;
        public Color Color;
    }

    [SerializeField] private FloorAttack _floorAttackPrefab;
    [SerializeField] private FloorAttackLook[] _floorAttackLooks = Array.Empty<FloorAttackLook>();

    /// <summary>
    /// The floor is as wide as the skill's attack scale and lasts the skill's second damage time.
    /// </summary>
    public void SpawnFloorAttack(Vector2 position, uint lookId, string skillId)
    {
        if (!NetworkServer.active) return;
        RpcSpawnFloorAttack(position, lookId, skillId);
    }

    [ClientRpc]
    private void RpcSpawnFloorAttack(Vector2 position, uint lookId, string skillId)
    {
        var data = Database.Search<Data.BossSkill>(skillId);
        var floorAttack = PoolManager.Get(_floorAttackPrefab, position, Quaternion.identity);
        floorAttack.transform.localScale = Vector3.one * data.AttackScale;
        var look = lookId < _floorAttackLooks.Length ? _floorAttackLooks[lookId] : new FloorAttackLook { Color = Color.white };
        floorAttack.Init(CurrentEntity, data, look.Sprite, look.Color);
    }
}
