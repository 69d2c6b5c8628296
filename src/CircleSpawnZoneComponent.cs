/*
 * Places spawn points on a circle of the set radius around the object. With no parameter in
 * SpawnType, each SpawnInfo advances its own angle by 360/Count per call, so Count spawns spread
 * evenly around the circle. A second space-separated token fixes the angle in degrees instead.
 * Start subscribes to DayCycleManager's day end once that singleton exists, and each day end
 * clears the stored angles.
 */
using System;
using System.Collections.Generic;
using Cysharp.Threading.Tasks;
using Environment.Data;
using UnityEngine;
using Random = UnityEngine.Random;

[SpawnName("Circle", "원형으로 스폰")]
[SpawnParameter("Degree : 0 ~ 360",true)]
public class CircleSpawnZoneComponent : SpawnZoneComponent
{
    [SerializeField] private float radius = 22;
    private readonly Dictionary<SpawnInfo, float> _circleThetaDictionary = new();

    private async void Start()
    {
        await UniTask.WaitUntil(() => NetworkSingleton<DayCycleManager>.IsExist);
        NetworkSingleton<DayCycleManager>.Instance.OnDayEnd += OnDayEnd;
    }

    private void OnDrawGizmosSelected()
    {
        Gizmos.color = Color.yellow;
        Gizmos.DrawWireSphere(transform.position, radius);
    }

    private void OnDayEnd(int endDayValue)
    {
        _circleThetaDictionary.Clear();
    }

    public Vector2 GetSpawnPos(int count, int index)
    {
        // For example, count 4 and index 1 give 90°, the point directly above the centre.
        float theta = 360f / count * index;
        Vector3 spawnPos = new Vector3(Mathf.Cos(theta * Mathf.Deg2Rad), Mathf.Sin(theta * Mathf.Deg2Rad),0) * radius;

        return transform.position + spawnPos;
    }

    public override Vector2 GetSpawnPos(SpawnInfo spawnInfo)
    {

        string[] spawnParam = spawnInfo.SpawnType.Split(' ');
        
        if(spawnParam.Length <= 1)
        {
            // The first call for a SpawnInfo starts at 0°, the point to the right of the centre.
            _circleThetaDictionary.TryAdd(spawnInfo, 0);
            Vector3 spawnPos = new Vector3(Mathf.Cos(_circleThetaDictionary[spawnInfo] * Mathf.Deg2Rad), Mathf.Sin(_circleThetaDictionary[spawnInfo] * Mathf.Deg2Rad),0) * radius;

            float theta = 360f / spawnInfo.Count;
            _circleThetaDictionary[spawnInfo] += theta;

            // With Count 3 the angle goes 0, 120, 240, then reaches 360 and wraps back to 0.
            if (_circleThetaDictionary[spawnInfo] >= 360)
            {
                _circleThetaDictionary[spawnInfo] = 0;
            }
            
            return transform.position + spawnPos;
        }

        if (float.TryParse(spawnParam[1], out float degree) == false)
            throw new Exception("Invalid Degree Value");
        
        Vector3 degreeSpawnPos = new Vector3(Mathf.Cos(degree * Mathf.Deg2Rad), Mathf.Sin(degree * Mathf.Deg2Rad),0) * radius;
        return transform.position + degreeSpawnPos;


    }
}
