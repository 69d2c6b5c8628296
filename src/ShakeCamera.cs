/*
 * Drives screen shake through the Perlin noise component of each tracked Cinemachine camera. On
 * Start it finds every camera in the scene, gives its noise component a custom profile, and
 * creates one reusable linear tween per camera that returns amplitude to a baseline. GoShake sets
 * every tracked component's amplitude to the requested power, then restarts each tween so the
 * amplitude falls back to its baseline over the given time. It does nothing when the screen-shake
 * accessibility setting is off. Cameras spawned later join through RegisterShakeCamera, and all
 * tweens are killed when the singleton is destroyed.
 */
using Unity.Cinemachine;
using System.Collections.Generic;
using DG.Tweening;
using UnityEngine;

[SingletonLifeTime(LifeTime.Scene)]
public class ShakeCamera : MonoSingleton<ShakeCamera>
{
    private readonly List<CinemachineBasicMultiChannelPerlin> _cinemachineBasicMultis = new();
    private readonly List<Tweener> _shakes = new();
    /// <summary>
    /// Baseline amplitude each tween returns to, keyed by tween; cameras found at Start use the
    /// default of 0.
    /// </summary>
    private Dictionary<Tweener, float> _basicStrengths = new();

    private void Start()
    {
        foreach (Unity.Cinemachine.CinemachineCamera c in FindObjectsByType<Unity.Cinemachine.CinemachineCamera>(FindObjectsSortMode.None))
        {
            GetCinemachineComponents(c);
        }
    }

    protected override void OnDestroy()
    {
        base.OnDestroy();
        foreach (Tweener t in _shakes)
        {
            t.Kill();
        }
    }

    private void GetCinemachineComponents(Unity.Cinemachine.CinemachineCamera vcam, float basicStrength = 0f)
    {
        CinemachineBasicMultiChannelPerlin noise = vcam.GetComponent<CinemachineBasicMultiChannelPerlin>();
        if (noise == null)
        {
            Debug.LogWarning("CinemachineBasicMulti is not found AddCinemachineComponent");
            // A camera without the component gets one added but returns untracked, so that call
            // sets no profile and creates no tween.
            vcam.gameObject.AddComponent<CinemachineBasicMultiChannelPerlin>();
            return;
        }

        noise.NoiseProfile = Resources.Load<NoiseSettings>("CustomCameraShake");
        noise.AmplitudeGain = basicStrength;
        noise.FrequencyGain = 2;

        // Start and end are both the baseline, so the tween changes nothing until GoShake moves
        // it; auto-kill is off so it can be restarted, and SetUpdate(true) ignores Time.timeScale.
        Tweener shakeTween = DOTween.To(() => noise.AmplitudeGain, x => noise.AmplitudeGain = x, basicStrength, 1f)
            .SetAutoKill(false)
            .SetEase(Ease.Linear)
            .SetUpdate(true);
        _basicStrengths[shakeTween] = basicStrength;
        _shakes.Add(shakeTween);

        _cinemachineBasicMultis.Add(noise);
    }

    public void GoShake(float power, float time = 0.5f)
    {
        if (!Setting.Settings.Game.Accessibility.ScreenShake.Value.CurrentValue) return;
        foreach (CinemachineBasicMultiChannelPerlin c in _cinemachineBasicMultis)
        {
            c.AmplitudeGain = power;
        }

        foreach (Tweener t in _shakes)
        {
            // A missing key leaves basicStrength at 0.
            _basicStrengths.TryGetValue(t, out float basicStrength);
            // Snapping the start value re-reads the amplitude just set to power; for example power
            // 3, baseline 0.5 and time 0.5 ramp linearly from 3 to 0.5 over half a second.
            t.ChangeEndValue(basicStrength, time, true).Restart();
        }
    }

    public void RegisterShakeCamera(Unity.Cinemachine.CinemachineCamera camera, float basicStrength = 0f)
    {
        GetCinemachineComponents(camera, basicStrength);
    }

    public void UnregisterShakeCamera(Unity.Cinemachine.CinemachineCamera cinemachineVirtualCamera)
    {
        CinemachineBasicMultiChannelPerlin cinemachineBasicMultiChannelPerlin =
            cinemachineVirtualCamera.GetCinemachineComponent(CinemachineCore.Stage.Noise) as CinemachineBasicMultiChannelPerlin;
        if (cinemachineBasicMultiChannelPerlin == null) return;
        // Only the noise component leaves the list; its tween and stored baseline remain.
        _cinemachineBasicMultis.Remove(cinemachineBasicMultiChannelPerlin);
    }
}
