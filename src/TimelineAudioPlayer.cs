/*
 * Plays a timeline's audio clips through AudioSources of its own on the SFX mixer group, in place
 * of the timeline's audio tracks. On enable, PrepareTracks adds one AudioSource per audio track,
 * gathers those tracks' audio clips into _savedAudioClip and mutes the tracks. When the director
 * plays, Play cancels any earlier loop and starts PlayAudioAsync. On each Update frame that loop
 * compares the director time with every saved clip's window and fires each clip once, through the
 * first idle source. The one cancellation token source is shared by Play, StopAudioPlayback and
 * the loop, and a director stop cancels the loop and refills the clip list.
 */
using System.Collections.Generic;
using System.Threading;
using Cysharp.Threading.Tasks;
using CyvaVan.Util;
using UnityEngine;
using UnityEngine.Audio;
using UnityEngine.Playables;
using UnityEngine.Timeline;

public class TimelineAudioPlayer : MonoBehaviour
{
    private PlayableDirector _playableDirector;
    private CancellationTokenSource _audioPlayCancellationTokenSource;
    /// <summary>
    /// Loaded through LazyResource on first use of Value, which Awake forces so that the mixer
    /// group is ready before any source is created.
    /// </summary>
    private readonly LazyResource<AudioMixer> _audioMixer = new("AudioMixer");
    private AudioMixerGroup _audioMixerGroup;

    /// <summary>
    /// One source per audio track, recreated whenever PrepareTracks runs; these are the only
    /// sources PlaySoundIndependent draws from.
    /// </summary>
    private List<AudioSource> _audioSources = new List<AudioSource>();
    private List<TimelineClip> _savedAudioClip = new List<TimelineClip>();

    private void Awake()
    {
        _playableDirector = GetComponent<PlayableDirector>();
        // The director's play and stop events start and end the polling loop, so the audio follows
        // the director and not this component's own state.
        _playableDirector.played += OnPlayableDirectorPlayed;
        _playableDirector.stopped += OnPlayableDirectorStopped;
        // Takes the first group that FindMatchingGroups returns for the SFX path; every source
        // created later is routed to it.
        _audioMixerGroup = _audioMixer.Value.FindMatchingGroups("SFX")[0];
    }

    private void OnEnable()
    {
        // Awake runs before the first OnEnable, so the director is already set here; a director
        // with no asset gets no sources and no clips.
        if (_playableDirector != null && _playableDirector.playableAsset != null)
        {
            PrepareTracks(_playableDirector.playableAsset as TimelineAsset);
        }
    }

    private void OnPlayableDirectorPlayed(PlayableDirector director)
    {
        Play();
    }

    private void OnPlayableDirectorStopped(PlayableDirector director)
    {
        StopAudioPlayback();
        // Refill the clip list so the next play of the timeline hears every clip again.
        _savedAudioClip.Clear();
        if (_playableDirector.playableAsset is TimelineAsset timeline)
        {
            foreach (var track in timeline.GetOutputTracks())
            {
                if (track is AudioTrack)
                    SaveAudioClips(track);
            }
        }
    }
    

    private void PrepareTracks(TimelineAsset timeline)
    {
        // 초기화
        _savedAudioClip.Clear();
        // Destroys the sources added on an earlier enable, so repeated enabling does not pile up
        // AudioSource components.
        foreach (var source in _audioSources)
        {
            if (source != null)
                Destroy(source);
        }
        _audioSources.Clear();

        if (timeline == null) return;

        var tracks = timeline.GetOutputTracks();
        foreach (var track in tracks)
        {
            if (!(track is AudioTrack)) continue;

            AudioSource audioSource = gameObject.AddComponent<AudioSource>();
            audioSource.outputAudioMixerGroup = _audioMixerGroup;
            audioSource.playOnAwake = false;
            _audioSources.Add(audioSource);
            
            SaveAudioClips(track);
            // Muting stops the timeline from playing the clip itself, so the copy played by
            // PlayAudioAsync is the only one heard.
            track.muted = true;
        }
    }

    private void SaveAudioClips(TrackAsset track)
    {
        foreach (var clip in track.GetClips())
        {
            // Only clips backed by AudioPlayableAsset are kept, since PlayAudioAsync reads their
            // AudioClip.
            if (clip.asset is AudioPlayableAsset)
            {
                _savedAudioClip.Add(clip);
            }
        }
    }

    private void Play()
    {
        StopAudioPlayback();
        // A fresh source gives the new loop its own token, and the earlier loop stays cancelled by
        // the StopAudioPlayback call above.
        _audioPlayCancellationTokenSource = new CancellationTokenSource();
        PlayAudioAsync().Forget();
    }

    private async UniTask PlayAudioAsync()
    {
        if (_audioPlayCancellationTokenSource == null) return;
        var token = _audioPlayCancellationTokenSource.Token;

        while (!token.IsCancellationRequested)
        {
            // While the director is paused or stopped, the loop only waits a frame and fires
            // nothing, but it keeps running until cancelled.
            if (_playableDirector == null || _playableDirector.state != UnityEngine.Playables.PlayState.Playing)
            {
                await UniTask.Yield(PlayerLoopTiming.Update, token);
                continue;
            }

            double currentTime = _playableDirector.time;

            for (int i = 0; i < _savedAudioClip.Count; i++)
            {
                var clip = _savedAudioClip[i];
                // The window is open at both ends. For a clip with start 2.0 and duration 1.0, it
                // fires on the first frame whose time falls strictly between 2.0 and 3.0; a frame
                // at exactly 2.0 is skipped.
                if (currentTime <= clip.start || currentTime >= clip.start + clip.duration)
                    continue;

                if (clip.asset is AudioPlayableAsset audioAsset)
                {
                    PlaySoundIndependent(audioAsset.clip);
                    // Fired clips leave the list, so replaying the timeline plays them again only
                    // after OnEnable or a director stop rebuilds the list; the index is stepped back
                    // to stay on the shifted entry.
                    _savedAudioClip.RemoveAt(i);
                    i--;
                }
            }

            await UniTask.Yield(PlayerLoopTiming.Update, token);
        }
    }

    private void PlaySoundIndependent(AudioClip clip)
    {

        if (_audioSources.Count == 0)
            return;
        
        // Picks the first live source that is not playing; when every source is busy, the method
        // returns without playing the clip.
        AudioSource audioSource = _audioSources.Find(source => source != null && !source.isPlaying);
        if (audioSource == null)
        {
            return;
        }
        // ignoreListenerPause lets the clip sound even while AudioListener.pause is set.
        audioSource.ignoreListenerPause = true;
        audioSource.PlayOneShot(clip);
    }

    public void StopAudioPlayback()
    {
        // The null-conditional covers a stop or destroy that comes before the first Play.
        _audioPlayCancellationTokenSource?.Cancel();
    }

    private void OnDestroy()
    {
        // Cancelling here ends the polling loop with the component, so it no longer reads the
        // director.
        StopAudioPlayback();
    }
}
