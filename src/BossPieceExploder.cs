/*
 * Calls Explode on every BossMapDeadBodySpawner found in the scene.
 */
using Cysharp.Threading.Tasks;
using UnityEngine;

public class BossPieceExploder : MonoBehaviour
{
    public void ExplodeBossPieces()
    {
        Util.ForEach(FindObjectsByType<BossMapDeadBodySpawner>(FindObjectsSortMode.None), spawner => spawner.Explode());
    }
}
