/*
 * Plays the WarningUI sequence on this same object each time the object is enabled.
 */
using UnityEngine;

public class OnEnableWarningUI : MonoBehaviour
{
    private void OnEnable()
    {
        GetComponent<WarningUI>().DirectBossWarning();
    }
}
