/*
 * Calls SetLocalPosY(19) and sets the y of the inherited spawnBoxSize to 3 in OnCreate.
 */
using Environment.Data;
using UnityEngine;
using Random = UnityEngine.Random;

[SpawnName("Top", "상단에 적 소환")]
public class TopSpawnZoneComponent : BoxSpawnZoneComponent
{
    public override void OnCreate()
    {
        transform.SetLocalPosY(19f);
        spawnBoxSize.y = 3f;
    }
}
