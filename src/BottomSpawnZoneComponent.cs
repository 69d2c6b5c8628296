/*
 * On creation, sets its local y to -19 through SetLocalPosY and shrinks the box height to 3.
 */
using _02.Scripts.Util;
using Environment.Data;
using UnityEngine;

[SpawnName("Bottom", "하단에서 스폰")]
public class BottomSpawnZoneComponent : BoxSpawnZoneComponent
{
    public override void OnCreate()
    {
        transform.SetLocalPosY(-19);
        spawnBoxSize.y = 3;
    }
}
