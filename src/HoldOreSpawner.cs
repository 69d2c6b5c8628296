/*
 * Holds the spawn settings for ore around a position. Only while a Mirror server is active, it
 * picks a random unit direction and a random distance.
 */
using Mirror;
using UnityEngine;

public class HoldOreSpawner : MonoBehaviour
{
    [SerializeField]
    private GameObject resourcePrefab;

    [SerializeField]
    private float resourceSpawnInnerRadius = 1f;

    [SerializeField]
    private float resourceSpawnOuterRadius = 1.5f;

    [SerializeField]
    private Vector3 resourceSpawnScale = Vector3.one;

    [SerializeField]
    private int oreMin;

    [SerializeField]
    private int oreMax;

    public void SpawnHoldOre(Vector2 pos)
    {
        // Clients return here at once, so this work runs only on the server.
        if (!NetworkServer.active)
        {
            return;
        }

        // Normalizing a random square sample produces a direction of length one.
        var ranVec = new Vector2(Random.Range(-1f, 1f), Random.Range(-1f, 1f)).normalized;

        var innerRadius = resourceSpawnInnerRadius;

        var distance = Random.Range(0f, resourceSpawnOuterRadius);
    }
}
