/*
 * Keeps the attached GameObject alive across every scene load.
 */
using UnityEngine;

public class  DontDestroyOnLoad : MonoBehaviour
{
    void Awake()
    {
        DontDestroyOnLoad(gameObject);
    }
}
