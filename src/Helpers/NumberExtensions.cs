public static class NumberExtensions
{
    /// <summary>A percentage as a fraction: 50 gives 0.5.</summary>
    public static float Percent2Float(this float percent) => percent / 100f;

    /// <summary>The value with one decimal, e.g. 1.25 gives "1.3".</summary>
    public static string ToF1(this float value) => value.ToString("F1");
}
