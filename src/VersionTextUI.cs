/*
 * Writes the version string, prefixed with "v", into this object's TMP_Text once.
 */
using TMPro;
using UnityEngine;

public class VersionTextUI : MonoBehaviour
{
    void Awake()
    {
        GetComponent<TMP_Text>().text = $"v{Versions.Version.VersionString}";
    }
}
