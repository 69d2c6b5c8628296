/*
 * Base for components that play one-shot sound effects at their own position through SoundManager,
 * either from a given clip or from a random clip in a numbered group.
 */
using System.Collections.Generic;
using _02.Scripts.Utils;
using UnityEngine;

public class SoundEventTrigger : MonoBehaviour
{
    [SerializeField] private float volume = 1.0f;
    [SerializeField] private List<AudioList> audioLists = new();

    protected void PlaySound(AudioClip audioClip)
    {
        if(!Application.isPlaying) return;
        // The 0.2 to 8 range keeps these effects local; unset SoundData fields keep their
        // defaults, such as linear rolloff and random pitch.
        MonoSingleton<SoundManager>.Instance.PlaySound(audioClip,
            new SoundData
            {
                AudioType = AudioType.SFX,
                Volume = volume,
                MinDistance = 0.2f,
                MaxDistance = 8f,
                Loop = false,
                Position = transform.position
            });
    }

    protected void PlaySoundAtGroup(int index)
    {
        if (audioLists.Count <= index) return;
        var target = audioLists[index].audioClips.RandomPick();
        PlaySound(target);
    }
}
