/*
 * Tears down the overworld objects and passes the current item spawn data to the underworld. On
 * the server, networked objects are unspawned before the local Destroy.
 */
using Data;
using Mirror;
using UnityEngine;

namespace Floor
{
    public class OverworldCleaner : MonoBehaviour
    {
        [SerializeField] private GameObject[] objectsForCleaning;
        [SerializeField] private Underworld underworld;

        [ContextMenu("Clean")]
        public void Clean()
        {
            var spawnData = NetworkSingleton<BaseItemSpawner>.Instance.SpawnDataArray;
            foreach (var obj in objectsForCleaning)
            {
                // The Unity truthiness check skips null or already destroyed entries.
                if (obj)
                {
                    if (NetworkServer.active && obj.TryGetComponent(out NetworkIdentity networkIdentity))
                    {
                        NetworkServer.Destroy(obj);
                    }

                    Destroy(obj);
                }
            }

            underworld.Initialize(spawnData);
        }
    }
}
