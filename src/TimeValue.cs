/*
 * Holds a time of day as seconds in a float, with hour, minute and second views, tolerant equality
 * and hour arithmetic that wraps at 24.
 */
using System;
using UnityEngine;
using Mirror;

[Serializable]
public struct TimeValue
{
    [SyncVar] public float time;

    public TimeValue(float time)
    {
        this.time = time;
    }

    public TimeValue(int hour, int minute, int second)
    {
        // Converts to seconds, so (1, 2, 5) gives 3725.
        time = hour * 3600 + minute * 60 + second;
    }

    /// <summary>
    /// The parts truncate the seconds: 3725.9 gives 1, 2 and 5, which ToString shows as 01:02:05.
    /// </summary>
    public int Hour => (int)time / 3600;
    public int Minute => (int)time % 3600 / 60;
    public int Second => (int)time % 60;

    public override bool Equals(object obj)
    {
        if (obj is TimeValue time)
        {
            // Values within 0.01 seconds compare equal.
            return Math.Abs(this.time - time.time) < 0.01;
        }

        return false;
    }

    public override int GetHashCode()
    {
        return time.GetHashCode();
    }

    public static bool operator <(TimeValue left, TimeValue right)
    {
        return left.time < right.time;
    }

    public static bool operator >(TimeValue left, TimeValue right)
    {
        return left.time > right.time;
    }

    public override string ToString()
    {
        return $"{Hour:00}:{Minute:00}:{Second:00}";
    }

    public static float HourToSecond(float hour)
    {
        return hour * 3600;
    }

    public static float MinuteToSecond(float minute)
    {
        return minute * 60;
    }

    public static float SecondToHour(float second)
    {
        return second / 3600;
    }

    public static float SecondToMinute(float second)
    {
        return second / 60;
    }

    public static float HourToMinute(float hour)
    {
        return hour * 60;
    }

    public static float MinuteToHour(float minute)
    {
        return minute / 60;
    }

    public static float RealTimeToGameTime(float realTime)
    {
        // Divides by 3600, so 7200 becomes 2.
        return realTime / 3600;
    }

    public static float GameTimeToRealTime(float gameTime)
    {
        return gameTime * 3600;
    }

    public static float SubHour(float hour1, float hour2)
    {
        // Subtraction wraps past midnight: SubHour(2, 22) returns 24 - 20 = 4.
        if (hour1 < hour2)
        {
            return 24f - (hour2 - hour1);
        }

        return hour1 - hour2;
    }

    public static float AddHour(float hour1, float hour2)
    {
        // Sums above 24 wrap, so AddHour(20, 6) returns 2, while a sum of exactly 24 stays 24.
        if (hour1 + hour2 > 24f)
        {
            return hour1 + hour2 - 24f;
        }
        
        return hour1 + hour2;
    }
}
