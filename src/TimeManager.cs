/*
 * Watches Time.timeScale every frame and raises OnTimeScaleChangeEvent with the new value whenever
 * it differs from the last value seen, so listeners hear of changes made anywhere without the code
 * that set the scale calling them.
 */
using System;
using UnityEngine;
using UnityEngine.Playables;

[SingletonLifeTime(LifeTime.Scene)]
public class TimeManager : MonoSingleton<TimeManager>
{
    public float InverseTimeScale { get; set; } = 1f;

    private float _timeScale = 1f;
    public static event Action<float> OnTimeScaleChangeEvent;
    
    private void Start()
    {
        _timeScale = Time.timeScale;
    }

    [RuntimeInitializeOnLoadMethod()]
    private static void Initialize()
    {
        // Starts every load with a time scale of 1.
        Time.timeScale = 1f;
    }

    private void Update()
    {
        if (Math.Abs(_timeScale - Time.timeScale) >= float.Epsilon) // 변경 사항이 존재하는 경우
        {
            OnTimeScaleChanged(Time.timeScale);
        }
    }

    void OnTimeScaleChanged(float timeScale) // 호출은 Update에서만 되어야함, 아니면 다중 호출 가능성 존재
    {
        _timeScale = timeScale;
        OnTimeScaleChangeEvent?.Invoke(timeScale);
    }
}
