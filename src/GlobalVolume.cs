/*
 * Scene-lifetime singleton over the required Volume; TryGetProfile looks up a component of type T
 * in its profile and returns false when it is absent.
 */
using UnityEngine;
using UnityEngine.Rendering;

[SingletonLifeTime(LifeTime.Scene)]
[RequireComponent(typeof(Volume))]
public class GlobalVolume : MonoSingleton<GlobalVolume>
{
    private Volume _volume;

    protected override void Awake()
    {
        base.Awake();
        _volume = GetComponent<Volume>();
    }

    public bool TryGetProfile<T>(out T profile) where T : VolumeComponent
    {
        return _volume.profile.TryGet(out profile);
    }
}
