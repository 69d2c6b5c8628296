/*
 * Scrolls the element left at a constant speed and wraps it back to the right edge, covering one
 * parent width every timeValue seconds.
 */
using UnityEngine;
using UnityEngine.UI;

public class TimeLineCloudController : MonoBehaviour
{
    [SerializeField] private Color dayCloudColor;
    [SerializeField] private Color nightCloudColor;
    [SerializeField] Gradient gradient;
    private RectTransform _rectTransform;
    private float _timer;
    private float _sizeDeltaX;
    public float timeValue = 5.0f;

    private void Awake()
    {
        _rectTransform = GetComponent<RectTransform>();
        _sizeDeltaX = (transform.parent as RectTransform).sizeDelta.x;
    }

    private void Update()
    {
        Vector3 localPos = _rectTransform.anchoredPosition;
        // With a parent width of 1000 and timeValue 5, the element moves 200 units per second.
        localPos.x -= Time.deltaTime * _sizeDeltaX / timeValue;
        // Crossing x = -999 moves it to x = 999, so one full pass covers about two widths.
        if(localPos.x <= - _sizeDeltaX + 1)
            localPos.x = _sizeDeltaX - 1;

        _rectTransform.anchoredPosition = localPos;
    }
}
