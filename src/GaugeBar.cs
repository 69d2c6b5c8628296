/*
 * Drives a masked gauge by moving the mask and its child fill bar in opposite directions by a
 * fraction of the gauge size.
 */
using UnityEngine;

public class Gaugebar : MonoBehaviour
{
    [SerializeField] private float _gaugebarSize = 9.96f;

    private Transform _fillbar;
    private Transform _mask;

    private void Awake()
    {
        _mask = transform.Find("Mask");
        _fillbar = transform.Find("Mask/Fillbar");
    }

    public void SetFillbar(float percent)
    {
        // Example: percent 0.5 with size 9.96 gives width 4.98, and the child's offset cancels the
        // mask's.
        float width = percent * _gaugebarSize;
        var maskPos = _mask.localPosition;
        maskPos.x = width;
        _mask.localPosition = maskPos;

        var fillbarPos = _fillbar.localPosition;
        fillbarPos.x = -width;
        _fillbar.localPosition = fillbarPos;
    }
}
