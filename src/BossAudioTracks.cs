using System;
using Cysharp.Threading.Tasks;
using UnityEngine;
using UnityEngine.Playables;
using UnityEngine.Timeline;
using Random = UnityEngine.Random;

/// <summary>
/// 보스가 출력할 오디오 클립에 대한 정보 및 Context를 사용할 사운드 출력 함수를 정의하는 클래스
/// </summary>
public class AudioMarker : Marker, INotification
{
    public AudioClip audioClip;
    public PropertyName id
    {
        // Every marker reports the default PropertyName as its id, so the id cannot tell markers
        // apart.
        get { return new PropertyName(); }
    }

    public bool ignoreTimeScale = true;
}

/// <summary>
/// 보스의 사운드 출력을 담당하는 클래스
/// Context를 이용해 보스 오브젝트가 출력할 수 있는 Audio Source 객체를 받아 PlayOneShot 함수를 사용해 겹치는 보스 사운드 처리를 수행한다.
/// </summary>
public class BossAudioTracks : MonoBehaviour, INotificationReceiver
{
    private AudioSource[] _audioSources;

    private void Awake()
    {
        this._audioSources = this.GetComponentsInChildren<AudioSource>();
    }

    public void OnNotify(Playable origin, INotification notification, object context)
    {
        if (notification is AudioMarker marker)
        {
            if (marker.audioClip != null)
            {
                PlaySoundIndependent(marker.audioClip, marker.ignoreTimeScale);
            }
        }
    }
    
    void PlaySoundIndependent(AudioClip clip, bool ignoreTimeScale)
    {
        // Only an idle source is used, so overlapping clips spread across child sources; if all of
        // them are busy, the clip is dropped.
        AudioSource source = Array.Find(_audioSources, source => !source.isPlaying);
        if (source == null)
            return;
        if (ignoreTimeScale)
        {
            // The flag is only ever set and never cleared, so a source keeps ignoring listener
            // pause once any marker has asked for it.
            source.ignoreListenerPause = true;
        }

        source.PlayOneShot(clip);
    }
}
