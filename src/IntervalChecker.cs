/*
 * Reports true once per elapsed interval, measured from construction.
 */
using UnityEngine;

public class IntervalChecker
{
    float _interval;
    float _lastTime;

    public IntervalChecker(float interval)
    {
        _interval = interval;
        _lastTime = Time.time;
    }

    public bool Check()
    {
        if (Time.time - _lastTime >= _interval)
        {
            // Advancing by the interval rather than to now lets missed intervals catch up: at
            // interval 1 and 3.5 s elapsed, three calls return true.
            _lastTime += _interval;
            return true;
        }
        return false;
    }
}
