/*
 * Drives the lighting and ambient audio of a boss map through three public entry points, each of
 * which starts an async routine and does not await it. InitializeMap starts a silent looping hum
 * and a one-shot whisper, then fades the hum in. TurnOnUVLight ramps the lights to a dim level,
 * snaps them to full, shows the light line and starts a new hum. TurnOffUVLight hides the line,
 * fades the lights and the hum together, then stops the hum. The hum handle is shared state, and
 * each start overwrites it.
 */
using System;
using Cysharp.Threading.Tasks;
using LitMotion;
using LitMotion.Extensions;
using UnityEngine;
using UnityEngine.Rendering.Universal;

public class BatteryManBossMap : MonoBehaviour
{
    [SerializeField] private Animator _lightLineAnimator;
    [SerializeField] private Light2D[] _lights; 
    [SerializeField] private Light2D _spotlight;
    /// <summary>
    /// Handle to the current looping hum. The volume fades and the stop in TurnOffAsync act on
    /// whichever handle this field holds when they run.
    /// </summary>
    private SoundObject _lightHumObject;
    
    public void InitializeMap()
    {
        InitalMapAsync().Forget();
    }

    private async UniTask InitalMapAsync()
    {
        // The hum starts at volume zero so the tween below can fade it in.
        _lightHumObject = MonoSingleton<SoundManager>.Instance.PlaySound(new SoundData
        {
            SoundEnum = SoundEnum.Ghost_LightHum,
            AudioType = AudioType.Ambient,
            Volume = 0.0f,
            MinDistance = 30f,
            MaxDistance = 30f,
            Loop = true,
            Position = Vector3.zero
        });
        
        MonoSingleton<SoundManager>.Instance.PlaySound(new SoundData
        {
            SoundEnum = SoundEnum.Ghost_WhsiperingBeforeStart,
            AudioType = AudioType.Ambient,
            Volume = 0.5f,
            MinDistance = 30f,
            MaxDistance = 30f,
            Loop = false,
            Position = Vector3.zero
        });

        // Tweens from 0 to 1 over 0.3 seconds and passes each value to the hum's volume.
        // AddTo(this) ties the motion to this component's lifetime. The null-conditional skips the
        // update if PlaySound returned no object.
        await LMotion.Create(0.0f, 1.0f, 0.3f).Bind(value =>
        {
            _lightHumObject?.ChangeVolume(value);
        }).AddTo(this);
    }

    public void TurnOnUVLight()
    {
        TurnOnAsync().Forget();
    }

    private async UniTask TurnOnAsync()
    {
        MonoSingleton<SoundManager>.Instance.PlaySound(new SoundData
        {
            SoundEnum = SoundEnum.Ghost_ElectricityOn,
            AudioType = AudioType.Ambient,
            Volume = 1,
            MinDistance = 30f,
            MaxDistance = 30f,
            Position = Vector3.zero
        });
        
        // First stage: intensity rises from 0 to 0.2 over 0.2 seconds, so the side lights reach 8
        // and the spotlight reaches 0.2. This motion is not awaited; the fixed wait below matches
        // its duration.
        LMotion.Create(0.0f, 0.2f, 0.2f).Bind(value =>
        {
            ChangeLights(value);
        }).AddTo(this);
        
        await UniTask.WaitForSeconds(0.2f);
        
        MonoSingleton<SoundManager>.Instance.PlaySound(new SoundData
        {
            SoundEnum = SoundEnum.Ghost_LightOn,
            AudioType = AudioType.Ambient,
            Volume = 1,
            MinDistance = 30f,
            MaxDistance = 30f,
            Position = Vector3.zero
        });
        // Jumps to full brightness: each side light goes to 40 and the spotlight to 1.
        ChangeLights(1);
        _lightLineAnimator.SetTrigger(AnimatorHash.Show);
        
        _lightHumObject = MonoSingleton<SoundManager>.Instance.PlaySound(new SoundData
        {
            SoundEnum = SoundEnum.Ghost_LightHum,
            AudioType = AudioType.Ambient,
            Volume = 0.0f,
            MinDistance = 30f,
            MaxDistance = 30f,
            Loop = true,
            Position = Vector3.zero
        });
                
        LMotion.Create(0.0f, 1.0f, 0.3f).Bind(value =>
        {
            _lightHumObject?.ChangeVolume(value);
        }).AddTo(this);
    }

    /// <summary>
    /// One 0..1 value drives every light. Side lights get the value times 40, and the spotlight
    /// gets the raw value. For example, 0.5 gives 20 on each side light and 0.5 on the spotlight.
    /// </summary>
    private void ChangeLights(float intensity)
    {
        foreach (var t in _lights)
        {
            t.intensity = intensity * 40;
        }
        _spotlight.intensity = intensity;
    }

    public void TurnOffUVLight()
    {
        TurnOffAsync().Forget();
    }

    private async UniTask TurnOffAsync()
    {
        _lightLineAnimator.SetTrigger(AnimatorHash.Hide);
        MonoSingleton<SoundManager>.Instance.PlaySound(new SoundData
        {
            SoundEnum = SoundEnum.Ghost_LightOff,
            AudioType = AudioType.Ambient,
            Volume = 1,
            MinDistance = 30f,
            MaxDistance = 30f,
            Position = Vector3.zero,
        });
        
        // Awaited so the hum stops only after the shared value has taken both the lights and the
        // hum volume from 1 to 0 over 0.3 seconds.
        await LMotion.Create(1.0f, 0.0f, 0.3f).Bind(value =>
        {
            ChangeLights(value);
            _lightHumObject?.ChangeVolume(value);
        }).AddTo(this);
        
        _lightHumObject?.StopSound(true, 0.5f);
    }
}
