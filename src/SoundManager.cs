/*
 * Plays pooled sound effects and one dedicated background-music voice through an audio mixer, and
 * drives mixer snapshots and a master low-pass filter. Awake loads the sound list, reads the
 * real-voice count as the pool size and maps each AudioType to a mixer group; Start then builds
 * the pool and takes its first object as the BGM voice. PlaySound resolves a SoundEnum to a clip,
 * routes BGM to a cancellable stop-then-play task, and sends everything else to a free or stolen
 * pooled SoundObject. It also caps how many audible voices one SoundEnum may start in a short
 * window. Snapshot requests from several callers share a stack whose top entry wins; when the
 * stack is empty, the blur flag picks the paused or unpaused snapshot.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using Cysharp.Threading.Tasks;
using DG.Tweening;
using UnityEngine;
using UnityEngine.Audio;
using UnityEngine.Events;
using UnityEngine.SceneManagement;
using ZLinq;

[SingletonLifeTime(LifeTime.Application)]
public class SoundManager : MonoSingleton<SoundManager>
{
    [SerializeField] private List<AudioMixerGroup> audioMixerGroups = new();
    /// <summary>
    /// Filled by InitializeAudioGroup with the first mixer group whose name matches each AudioType
    /// name; every play path indexes it directly, so a type with no matching group cannot be
    /// played.
    /// </summary>
    private readonly Dictionary<AudioType, AudioMixerGroup> _audioMixerGroupDict = new(Enum.GetValues(typeof(AudioType)).Length);
    /// <summary>
    /// Pool of non-BGM voices in order of reuse; GetSoundObj moves a stolen entry to the end, so
    /// the front holds the longest-unreused voice.
    /// </summary>
    private readonly List<SoundObject> _audioSources = new(InitialDictionaryCapacity);
    /// <summary>
    /// Caches SoundEnum lookups that found a container; a miss is not stored and scans the list
    /// again next time.
    /// </summary>
    private readonly Dictionary<SoundEnum, SoundContainer> _soundDict = new(InitialDictionaryCapacity);
    /// <summary>
    /// For each SoundEnum, the AudioSources started in the last 0.15 s; PlaySound counts them to
    /// apply MaxSoundAmount.
    /// </summary>
    private readonly Dictionary<SoundEnum, HashSet<AudioSource>> _soundCountDict = new();
    /// <summary>
    /// Stack of snapshot requests keyed by the requesting object; the last entry is the active
    /// snapshot.
    /// </summary>
    private readonly List<(object Source, AudioMixerSnapshot Snapshot)> _snapshotStack = new();
    private const int InitialDictionaryCapacity = 255;
    /// <summary>
    /// A SoundEnum may start another voice only while fewer than 8 of its recently started voices
    /// are non-virtual.
    /// </summary>
    private const int MaxSoundAmount = 8;
    private SoundListSO _soundSo;
    private SoundObject _bgmAudioSource;
    private CancellationTokenSource _bgmCts;
    private bool _isBgmPending;
    private int _maxSoundCount;
    private Transform _transform;
    private bool _isBlurred;
    private AudioConfiguration _audioConfig;
    public AudioMixerSnapshot PausedSnapshot;
    public AudioMixerSnapshot UnpausedSnapshot;
    public AudioMixerGroup MasterGroup;

    #region 유니티 생명주기

    protected override void Awake()
    {
        base.Awake();
        _transform = transform;
        _soundSo = Resources.Load<SoundListSO>("SoundList");
        _audioConfig = AudioSettings.GetConfiguration();
        // The pool size comes from the audio configuration, so one GameObject is made for each
        // real voice, and one of them is set aside for BGM.
        _maxSoundCount = _audioConfig.numRealVoices;
        InitializeAudioGroup();
        
        // Linked to the destroy token so a pending BGM wait also ends when this object is
        // destroyed.
        _bgmCts = CancellationTokenSource.CreateLinkedTokenSource(destroyCancellationToken);
    }

    private void Start()
    {
        // Runs in Start, after Awake has set _maxSoundCount, so the pool can be sized from it.
        InitializeAudioSources();
        SceneManager.sceneUnloaded += OnSceneUnloaded;
    }

    protected override void OnDestroy()
    {
        base.OnDestroy();
        SceneManager.sceneUnloaded -= OnSceneUnloaded;
        _bgmCts?.Cancel();
        _bgmCts?.Dispose();
    }

    #endregion

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
    private void OnSceneUnloaded(Scene scene)
    {
        // Each pooled voice that is still playing fades out over the default 0.5 s; idle ones are
        // skipped.
        for (int i = 0, iCount = _audioSources.Count; i < iCount; i++)
        {
            var audio = _audioSources[i];
            if (audio is not { IsPlaying: true }) continue;
            audio.StopSound();
        }
        // Cancels any BGM that is still waiting for the old track to fade, so it does not start in
        // the next scene.
        _bgmCts.Cancel();
        _bgmAudioSource.StopSound();
    }

    /// <summary>
    /// Always records the blur state, but applies a snapshot only when no stacked snapshot
    /// overrides it; otherwise RemoveSnapshot or ClearSnapshots applies the state once the stack
    /// empties.
    /// </summary>
    public void BlurBGM(float transitionTime, bool isBlur)
    {
        _isBlurred = isBlur;
        if (_snapshotStack.Count == 0)
        {
            if (isBlur)
            {
                PausedSnapshot.TransitionTo(transitionTime);
            }
            else
            {
                UnpausedSnapshot.TransitionTo(transitionTime);
            }
        }
    }

    #region AudioMixerSnapshot It manages an audio mixer snapshot stack to handle background music.

    /// <summary>
    /// Pushes a snapshot and switches to it at once; the same source may push several entries.
    /// </summary>
    public void AddSnapshot(object source, AudioMixerSnapshot snapshot, float transitionTime)
    {
        if (source == null)
        {
            Debug.LogError("Source is null");
            return;
        }

        if (snapshot == null)
        {
            Debug.LogError("Snapshot is null");
            return;
        }

        _snapshotStack.Add((source, snapshot));
        snapshot.TransitionTo(transitionTime);
    }

    public void RemoveSnapshot(object source, float transitionTime)
    {
        if (source == null)
        {
            Debug.LogWarning("Source is null");
            return;
        }

        var index = -1;
        // Searches from the top so that only the newest entry of this source is removed. For
        // example, with [A:s1, B:s2, A:s3], removing A drops s3 and s2 becomes active.
        for (var i = _snapshotStack.Count - 1; i >= 0; i--)
        {
            var snapshot = _snapshotStack[i];
            if (snapshot.Source != source)
            {
                continue;
            }
            index = i;
            break;
        }

        if (index == -1)
        {
            Debug.LogWarning($"No snapshot found for source: {source}");
            return;
        }
        _snapshotStack.RemoveAt(index);

        // After removal, the new top wins; with an empty stack, the blur state picks between the
        // paused and unpaused snapshots.
        if (_snapshotStack.Count > 0)
        {
            _snapshotStack[^1].Snapshot.TransitionTo(transitionTime);
        }
        else if (_isBlurred)
        {
            PausedSnapshot.TransitionTo(transitionTime);
        }
        else
        {
            UnpausedSnapshot.TransitionTo(transitionTime);
        }
    }

    /// <summary>
    /// Drops every request at once and falls back to the blur state, ignoring which sources pushed
    /// them.
    /// </summary>
    public void ClearSnapshots(float transitionTime)
    {
        _snapshotStack.Clear();

        if (_isBlurred)
        {
            PausedSnapshot.TransitionTo(transitionTime);
        }
        else
        {
            UnpausedSnapshot.TransitionTo(transitionTime);
        }
    }

    #endregion

    /// <summary>
    /// Sets the exposed mixer parameter "LowpassSimple" directly when there is no transition time;
    /// otherwise it tweens from the current value.
    /// </summary>
    public void BlurMasterSound(float blurRate, float transitionTime)
    {
        if (transitionTime <= 0)
        {
            MasterGroup.audioMixer.SetFloat("LowpassSimple", blurRate);
        }
        else
        {
            var currentLowpassSimple = 0f;
            MasterGroup.audioMixer.GetFloat("LowpassSimple", out currentLowpassSimple);

            DOTween.To(()=>currentLowpassSimple, (lowpass)=>
            {
                MasterGroup.audioMixer.SetFloat("LowpassSimple", lowpass);
            }, blurRate, transitionTime).SetUpdate(true);
        }
    }

    public void ChangeBgmVolume(float endVolume, float transitionTime)
    {
        if (_bgmAudioSource == null)
        {
            return;
        }
        if (transitionTime <=0)
        {
            _bgmAudioSource.ChangeVolume(endVolume);
        }
        else
        {
            // Tweens from the BGM voice's current volume, using unscaled time so the fade also
            // runs while the game is paused.
            DOTween.To(() => _bgmAudioSource.GetCurrentVolume(), (volume) =>
            {
                _bgmAudioSource.ChangeVolume(volume);
            }, endVolume, transitionTime).SetUpdate(true);
        }
    }

    #region 사운드 재생 함수 모음

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
    public void Mute(AudioType audioType, bool isMute)
    {
        // Sets the voice volume to 0 or 1, which overwrites any per-sound volume set by PlaySound.
        float volume = isMute ? 0 : 1;
        if (audioType == AudioType.BGM)
        {
            _bgmAudioSource.ChangeVolume(volume);
            return;
        }
        // Any type other than BGM mutes or unmutes every pooled voice, whatever type each voice is
        // playing.
        for (int i = 0, iCount = _audioSources.Count; i < iCount; i++)
        {
            _audioSources[i].ChangeVolume(volume);
        }
    }

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
    public void PauseAllAudioSource(AudioType audioType, bool isPause = true)
    {
        if (audioType == AudioType.BGM)
        {
            _bgmAudioSource.ForcePauseSound(isPause);
            return;
        }
        // As in Mute, any non-BGM type force-pauses the whole pool.
        for (int i = 0, iCount = _audioSources.Count; i < iCount; i++)
        {
            _audioSources[i].ForcePauseSound(isPause);
        }
    }

    private void InitializeAudioGroup()
    {
        var audioMixer = Resources.Load<AudioMixer>("AudioMixer");
        if (audioMixer == null)
        {
            Debug.LogError("AudioMixer is null");
            return;
        }

        // Clears the serialized list so it shows only the groups found at runtime.
        audioMixerGroups.Clear();

        foreach (AudioType audioType in Enum.GetValues(typeof(AudioType)))
        {
            // Uses the first group whose name matches the enum name, such as "SFX" for
            // AudioType.SFX.
            var groups = audioMixer.FindMatchingGroups(audioType.ToString());
            if (groups.Length > 0)
            {
                audioMixerGroups.Add(groups[0]);
                _audioMixerGroupDict[audioType] = groups[0];
            }
        }
    }

    private void InitializeAudioSources()
    {
        _audioSources.Clear();
        for (var i = 0; i < _maxSoundCount; i++)
        {
            CreateSoundObj();
        }

        // The first created object becomes the BGM voice and is removed from the pool, so it is
        // never handed out by GetSoundObj.
        _bgmAudioSource = _audioSources[0];
        _bgmAudioSource.gameObject.SetActive(true);
        _audioSources.RemoveAt(0);
    }

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
    private void CreateSoundObj()
    {
        var audioObj = new GameObject("audioSource", typeof(SoundObject));
        audioObj.transform.SetParent(_transform);
        _audioSources.Add(audioObj.GetComponent<SoundObject>());
    }

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
    private SoundObject GetSoundObj()
    {
        // Returns the first voice that is not playing. A voice that is fading out still counts as
        // playing until its fade completes.
        for (int i = 0, iCount = _audioSources.Count; i < iCount; i++)
        {
            if (_audioSources[i].IsPlaying == false)
            {
                return _audioSources[i];
            }
        }

        // If every voice is busy, the oldest-front voice is reused and moved to the end. For
        // example, [a,b,c] all playing returns a and leaves [b,c,a].
        var audioSource = _audioSources[0];
        _audioSources.RemoveAt(0);
        _audioSources.Add(audioSource);
        return audioSource;
    }

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
    public SoundObject PlaySound(SoundData soundData)
    {
        if (soundData.SoundEnum == SoundEnum.None)
        {
            return null;
        }

        var sound = GetSoundContainer(soundData.SoundEnum);
        if (sound == null)
        {
            Debug.LogError($"{soundData.SoundEnum} SoundContainer is null");
            return null;
        }

        if (soundData.AudioType == AudioType.BGM)
        {
            // BGM never uses the pool; the returned BGM voice may still be playing the old track
            // while the new one waits to start.
            DelayPlayBGM(sound.audioClip, soundData, _audioMixerGroupDict[soundData.AudioType]).Forget();
            return _bgmAudioSource;
        }

        // A voice is taken, and may be rotated, before the per-sound cap is checked.
        var source = GetSoundObj();

        if (soundData.AudioType == AudioType.SFX)
        {
            if (soundData.IsRandomPitch)
            {
                // Only SFX that ask for it get a random pitch offset between -0.1 and 0.1.
                soundData.Pitch += UnityEngine.Random.Range(-0.1f, 0.1f);
            }
        }

        if (_soundCountDict.TryGetValue(soundData.SoundEnum, out var set))
        {
            // Only non-virtual sources count toward the cap, so voices the engine has virtualized
            // do not block new ones.
            if(set.AsValueEnumerable().Count(source=>!source.isVirtual) >= MaxSoundAmount)
            {
                return null;
            }
        }
        else
        {
            set = new HashSet<AudioSource>();
            _soundCountDict[soundData.SoundEnum] = set;
        }

        source.name = $"{soundData.SoundEnum}_audioSource";
        source.PlaySound(sound.audioClip, soundData, _audioMixerGroupDict[soundData.AudioType]);
        set.Add(source.AudioSource);
        // Each start stays counted for 0.15 s of unscaled time, so the cap limits bursts, not
        // total concurrent playback.
        RemoveFromSoundCountDictAsync(soundData.SoundEnum, source.AudioSource).Forget();
        return source;
    }

    private async UniTask RemoveFromSoundCountDictAsync(SoundEnum soundEnum, AudioSource audioSource)
    {
        await UniTask.WaitForSeconds(0.15f, true);
        _soundCountDict[soundEnum].Remove(audioSource);
    }

    /// <summary>
    /// Only one BGM request is active at a time: each call cancels the previous wait and fades the
    /// current track out before the new clip plays.
    /// </summary>
    private async UniTaskVoid DelayPlayBGM(AudioClip audioClip, SoundData soundData, AudioMixerGroup audioMixerGroup)
    {
        // Asking for the clip that is already playing does nothing, so the track does not restart,
        // unless another track is still waiting to start.
        if (_bgmAudioSource.AudioSource.clip == audioClip && _bgmAudioSource.IsPlaying && !_isBgmPending)
        {
            return;
        }

        _bgmCts.Cancel();
        _bgmCts = CancellationTokenSource.CreateLinkedTokenSource(destroyCancellationToken);

        // StopSound fades over 0.5 s and clears IsPlaying only when that fade completes, which is
        // what the wait below depends on.
        _bgmAudioSource.StopSound();
        _isBgmPending = true;

        try
        {
            // If a newer request cancels this token, the wait throws and this clip is never
            // played.
            await UniTask.WaitUntil(() => !_bgmAudioSource.IsPlaying, cancellationToken: _bgmCts.Token);

            _bgmAudioSource.PlaySound(audioClip, soundData, audioMixerGroup);
            _isBgmPending = false;
        }
        catch (OperationCanceledException)
        {
            // Ignore cancellation exception
        }
    }

    /// <summary>
    /// Plays a given clip directly, with no container lookup, random pitch or per-sound cap.
    /// </summary>
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
    public SoundObject PlaySound(AudioClip audioClip, SoundData soundData)
    {
        if (audioClip == null)
        {
            Debug.LogError($"{soundData.SoundEnum} AudioClip is null");
            return null;
        }

        if (soundData.AudioType == AudioType.BGM)
        {
            DelayPlayBGM(audioClip, soundData, _audioMixerGroupDict[soundData.AudioType]).Forget();
            return _bgmAudioSource;
        }

        var source = GetSoundObj();
        source.PlaySound(audioClip, soundData, _audioMixerGroupDict[soundData.AudioType]);
        source.name = $"{audioClip.name}_audioSource";
        return source;
    }

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
    private SoundContainer GetSoundContainer(SoundEnum soundEnum)
    {
        if (_soundDict.TryGetValue(soundEnum, out var result))
        {
            return result;
        }

        // soundEnum과 SoundData의 obj 이름을 비교하여 일치하는 SoundContainer을 찾음 (O(N)) N = SoundData의 개수
        result = _soundSo.Sounds.Find(x => string.Equals(x.audioClip.name.Replace(" ", string.Empty), soundEnum.ToString(), StringComparison.OrdinalIgnoreCase));

        if (result != null)
        {
            _soundDict.Add(soundEnum, result);
        }

        return result;
    }

    #endregion
}
