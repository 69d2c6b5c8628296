using System.Threading;
using Cysharp.Threading.Tasks;
using Setting;
using UnityEngine;

/// <summary>
/// Gamepad rumble of the local player: a new rumble replaces the running one, is scaled by the
/// vibration settings, and stops by itself after its time (unscaled, so it also ends while paused).
/// </summary>
public static class RumbbleManager
{
    private static CancellationTokenSource _cts;

    public static float LowFrequency { get; private set; }
    public static float HighFrequency { get; private set; }

    public static async UniTask StartRumbble(float lowFrequency, float highFrequency, float duration)
    {
        _cts?.Cancel();
        var pad = Settings.GamePadControl.PadOptions;
        if (!pad.GamepadVibration.Value.CurrentValue || duration <= 0f)
        {
            StopRumbble();
            return;
        }

        var cts = _cts = new CancellationTokenSource();
        var strength = pad.GamepadVibrationStrength.Value.CurrentValue / 100f;
        LowFrequency = Mathf.Clamp01(lowFrequency * strength);
        HighFrequency = Mathf.Clamp01(highFrequency * strength);

        if (await UniTask.WaitForSeconds(duration, true, cancellationToken: cts.Token).SuppressCancellationThrow())
            return;
        if (_cts == cts)
            StopRumbble();
    }

    public static void StopRumbble()
    {
        _cts?.Cancel();
        _cts = null;
        LowFrequency = 0f;
        HighFrequency = 0f;
    }
}
