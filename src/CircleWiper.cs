using DG.Tweening;
using UnityEngine;

/// <summary>
/// The circle screen transition: WipeIn closes the circle until the screen is covered, WipeOut
/// opens it again. It runs on real time, so it also plays while the game is paused.
/// </summary>
public class CircleWiper : MonoSingleton<CircleWiper>
{
    [SerializeField] private Transform _circle;
    [SerializeField] private float _duration = 0.5f;
    [SerializeField] private float _openScale = 30f;

    public void WipeIn()
    {
        _circle.gameObject.SetActive(true);
        _circle.DOKill();
        _circle.DOScale(Vector3.zero, _duration).SetEase(Ease.InQuad).SetUpdate(true);
    }

    public void WipeOut()
    {
        _circle.gameObject.SetActive(true);
        _circle.DOKill();
        _circle.DOScale(Vector3.one * _openScale, _duration).SetEase(Ease.OutQuad).SetUpdate(true)
            .OnComplete(() => _circle.gameObject.SetActive(false));
    }
}
