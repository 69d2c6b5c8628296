/*
 * A living entity whose incoming attacks are all processed with zero damage.
 */
using Data;
using R3;
using UnityEngine;

public class SandBag : LivingEntity
{
    protected override void OnDamageProcessing(ref AttackEvent attackEvent)
    {
        attackEvent.damage = 0f;
    }
}
