/*
 * Serializable sound data: SoundContainer ties a clip to an AudioType and index, SoundData carries
 * playback settings with defaults, and AudioList wraps one clip list so SoundEventTrigger can hold
 * a list of clip groups.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

[Serializable]
public class SoundContainer
{
    public AudioType soundType;
    public AudioClip audioClip;
    public int soundIndex;

    public SoundContainer(AudioClip soundClip, AudioType soundType, int soundIndex)
    {
        audioClip = soundClip;
        this.soundType = soundType;
        this.soundIndex = soundIndex;
    }
}

[Serializable]
public class SoundData
{
    public AudioType AudioType = AudioType.SFX;
    public AudioRolloffMode AudioRolloffMode = AudioRolloffMode.Linear;
    public float MinDistance = 1;
    public float MaxDistance = 20;
    public float Volume = 0.1f;
    public float Pitch = 1f;
    public bool IsRandomPitch = true;
    
    public SoundEnum SoundEnum;
    public Vector3 Position = Vector3.zero;
    /// <summary>
    /// In AudioSource terms, a spatial blend of 1 is fully 3D and 0 is 2D.
    /// </summary>
    public float SpatialBlend = 1f;
    public bool Loop = false;
    public int Id;
    public bool IsFollowTarget = false;
    public Transform FollowTarget = null;
}

[Serializable]
internal class AudioList
{
    public List<AudioClip> audioClips;
}
