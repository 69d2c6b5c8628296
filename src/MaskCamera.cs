/*
 * Turns on the assigned canvas's GameObject when this component wakes.
 */
using UnityEngine;

public class MaskCamera : MonoBehaviour
{
    [SerializeField] Canvas canvas;
    void Awake()
    {
        canvas.gameObject.SetActive(true);
    }
}
