/*
 * Scrolls a background element left by one parent width every timeValue seconds, wrapping it from
 * just inside minus the parent's width to just inside plus that width.
 */
using UnityEngine;

public class TimeLineScrollBackground : MonoBehaviour
{
    [SerializeField] Gradient gradient;
    private RectTransform _rectTransform;
    private float _sizeDeltaX;
    public float timeValue = 5.0f;
    private float _timer;

    private void Awake()
    {
        _rectTransform = GetComponent<RectTransform>();
        _sizeDeltaX = (transform.parent as RectTransform).sizeDelta.x;
    }

    private void Update()
    {
        Vector3 localPos = _rectTransform.anchoredPosition;
        localPos.x -= Time.deltaTime * _sizeDeltaX / timeValue;
        if(localPos.x <= - _sizeDeltaX + 1)
            localPos.x = _sizeDeltaX - 1;

        _rectTransform.anchoredPosition = localPos;
    }
}
