/*
 * Spawns a new instance of the assigned prefab each time F1 is pressed.
 */
using UnityEngine;

public class DebugObject : MonoBehaviour
{
    [SerializeField] private GameObject goldenGoblinPrefab;
    
    private void Update()
    {
        if (Input.GetKeyDown(KeyCode.F1))
        {
            Instantiate(goldenGoblinPrefab);
        }
    }
}
