using DG.Tweening;
using UnityEngine;

/// <summary>
/// The circle screen transition: WipeIn closes the circle until the screen is covered, WipeOut
/// opens it again, over the given duration (a negative one takes the serialized one). It runs on
/// real time, so it also plays while the game is paused.
/// </summary>
public class CircleWiper : MonoSingleton<CircleWiper>
{
    [SerializeField] private Transform _circle;
    [SerializeField] private float _duration = 0.5f;
    [SerializeField] private float _openScale = 30f;

    public void WipeIn(float duration = -1f)
    {
        _circle.gameObject.SetActive(true);
        _circle.DOKill();
        _circle.DOScale(Vector3.zero, duration < 0f ? _duration : duration).SetEase(Ease.InQuad).SetUpdate(true);
    }

    public void WipeOut(float duration = -1f)
    {
        _circle.gameObject.SetActive(true);
        _circle.DOKill();
        _circle.DOScale(Vector3.one * _openScale, duration < 0f ? _duration : duration).SetEase(Ease.OutQuad).SetUpdate(true)
            .OnComplete(() => _circle.gameObject.SetActive(false));
    }
}
