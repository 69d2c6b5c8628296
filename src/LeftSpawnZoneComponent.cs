/*
 * Calls SetLocalPosX(-19) and sets the x of the inherited spawnBoxSize to 3 in OnCreate.
 */
using Environment.Data;
using UnityEngine;
using Random = UnityEngine.Random;

[SpawnName("Left", "왼쪽에서 스폰")]
public class LeftSpawnZoneComponent : BoxSpawnZoneComponent
{
    public override void OnCreate()
    {
        transform.SetLocalPosX(-19f);
        spawnBoxSize.x = 3f;
    }
}
