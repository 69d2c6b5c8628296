/*
 * Holds inspector-assigned references to a devil body transform and a devil game object, and has
 * no behavior of its own.
 */
using UnityEngine;

public class DevilizedTombEffect : MonoBehaviour
{
    public Transform DevilBody;
    public GameObject DevilActiveGameObject;
}
