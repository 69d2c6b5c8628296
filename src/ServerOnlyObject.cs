/*
 * Deactivates its GameObject in Awake unless a Mirror server is active.
 */
using UnityEngine;
using Mirror;

public class ServerOnlyObject : MonoBehaviour
{
    private void Awake()
    {
        if (!NetworkServer.active)
        {
            gameObject.SetActive(false);
        }
    }
}
