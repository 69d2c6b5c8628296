/*
 * Readies and spawns every MapNetworkElement under this object, inactive ones included, spreading
 * the work across frames.
 */
using Cysharp.Threading.Tasks;
using Floor;
using UnityEngine;

public class ReadyAndSpawnChild : MonoBehaviour
{
    [SerializeField] private int batchSize = 5;
    
    public void ReadyAndSpawnChilds()
    {
        SpawnInBatchesAsync().Forget();
    }

    private async UniTaskVoid SpawnInBatchesAsync()
    {
        var childs = GetComponentsInChildren<MapNetworkElement>(true);
        
        for (var i = 0; i < childs.Length; i++)
        {
            childs[i].SpawnElementAndReady();
            
            // With batchSize 5, yields one frame after the 5th, 10th and later elements.
            if ((i + 1) % batchSize == 0)
            {
                await UniTask.Yield();
            }
        }
    }
}
