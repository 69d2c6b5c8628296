/*
 * Adds or removes an audio mixer snapshot on the sound manager, keyed by this component and
 * blended over transitionTime. It acts only when the manager exists, and destroying the component
 * also removes the snapshot.
 */
using UnityEngine;
using UnityEngine.Audio;

public class MapSoundSnapshot : MonoBehaviour
{
    [SerializeField] private AudioMixerSnapshot snapshot;
    [SerializeField] private float transitionTime = 1f;

    public void ApplySnapshot()
    {
        if (MonoSingleton<SoundManager>.IsExist)
            MonoSingleton<SoundManager>.Instance.AddSnapshot(this, snapshot, transitionTime);
    }

    public void RemoveSnapshot()
    {
        if (MonoSingleton<SoundManager>.IsExist)
            MonoSingleton<SoundManager>.Instance.RemoveSnapshot(this, transitionTime);
    }

    private void OnDestroy()
    {
        RemoveSnapshot();
    }
}
