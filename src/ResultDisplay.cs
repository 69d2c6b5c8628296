/*
 * Shows its target object only if GameOverHandler has marked a game as started.
 */
using Mirror;
using UnityEngine;

public class ResultDisplay : MonoBehaviour
{
    [SerializeField] private GameObject targetObject;
    
    private void Awake()
    {
        targetObject.SetActive(GameOverHandler.IsGameStarted);
    }
}
