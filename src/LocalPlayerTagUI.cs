/*
 * Only stores an inspector-assigned LocalPlayerController and has no behaviour.
 */
using UnityEngine;

public class LocalPlayerTagUI : MonoBehaviour
{
    [SerializeField]
    private LocalPlayerController localPlayerController;
}
