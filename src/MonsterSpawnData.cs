/*
 * Serializable pairing of a LivingEntity with an array of integer amounts.
 */
using System;
using UnityEngine;

[Serializable]
internal struct MonsterSpawnData
{
    public LivingEntity Monster;
    public int[] Amounts;
}
