/*
 * Wraps one AudioSource as a reusable voice that tracks whether it counts as playing. PlaySound
 * resets the voice, starts the clip and launches two token-bound tasks: one follows a target
 * transform and the other marks the end of a non-looping clip. A new PlaySound cancels the
 * previous tasks and kills pending fades. Normal pause and forced pause are separate flags, and
 * playback resumes only when both are cleared.
 */
using System.Threading;
using Cysharp.Threading.Tasks;
using DG.Tweening;
using UnityEngine;
using UnityEngine.Audio;

[DisallowMultipleComponent, RequireComponent(typeof(AudioSource))]
public class SoundObject : MonoBehaviour
{
    /// <summary>
    /// Set by PlaySound; cleared by the end-of-clip wait or by StopSound, which clears it only
    /// after its fade if it fades.
    /// </summary>
    public bool IsPlaying { get; private set; }
    public AudioSource AudioSource => audioSource;
    protected AudioSource audioSource;
    private float remainingTime;
    private bool isPaused;
    private bool isForcePaused;
    private CancellationTokenSource _cancellationTokenSource;

    protected virtual void Awake()
    {
        // 효과음 초기 배치되는 곳은 보이지 않는 곳
        transform.position = Vector3.one * 100;
        audioSource = GetComponent<AudioSource>();
        audioSource.spatialBlend = 1;
        audioSource.playOnAwake = false;
    }

    public void PlayAnimSound()
    {
        // Restarts the clip that is already assigned, without resetting flags or starting the
        // end-of-clip timer.
        if (audioSource != null && audioSource.isPlaying == false)
        {
            audioSource.Play();
        }
    }

    public void PlaySound(AudioClip audioClip, SoundData soundData, AudioMixerGroup audioMixerGroup)
    {
        // Cancelling the previous token stops the old follow loop and end-of-clip wait before new
        // ones start on this voice.
        _cancellationTokenSource?.Cancel();
        _cancellationTokenSource = new CancellationTokenSource();
        IsPlaying = true;
        isPaused = false;
        isForcePaused = false;
        remainingTime = audioClip.length;
        transform.position = soundData.Position;
        // Kills any fade-out tween without running its OnComplete, so an earlier StopSound cannot
        // stop the new clip.
        audioSource.DOKill();
        audioSource.minDistance = soundData.MinDistance;
        audioSource.maxDistance = soundData.MaxDistance;
        audioSource.rolloffMode = soundData.AudioRolloffMode;
        audioSource.volume = soundData.Volume;
        audioSource.pitch = soundData.Pitch;
        audioSource.outputAudioMixerGroup = audioMixerGroup;
        audioSource.Stop();
        audioSource.clip = audioClip;
        audioSource.loop = soundData.Loop;

        audioSource.Play();
        if (soundData.IsFollowTarget && soundData.FollowTarget != null)
        {
            UpdateAsync(soundData.FollowTarget, _cancellationTokenSource.Token).Forget();
        }

        WaitForSoundEnd(remainingTime, _cancellationTokenSource.Token).Forget();
        // Spatial blend is set after Play, based on the sound's AudioType.
        Transform2Dor3D(soundData.AudioType);
    }

    protected virtual async UniTask UpdateAsync(Transform followTransform, CancellationToken cancellationToken = default)
    {
        while (cancellationToken.IsCancellationRequested == false)
        {
            // A destroyed target fails the Unity bool check, so the voice stays where it last was.
            if (IsPlaying && followTransform)
            {
                transform.position = followTransform.position;
            }

            await UniTask.Yield(PlayerLoopTiming.Update, cancellationToken);
        }
    }

    public void SetSpeed(float speed)
    {
        if (audioSource == null)
        {
            return;
        }
        audioSource.pitch = speed;
    }

    public void PauseSound(bool isPause)
    {
        if (audioSource == null)
        {
            return;
        }

        if (isPause)
        {
            if (isPaused == false)
            {
                remainingTime -= audioSource.time;
                audioSource.Pause();
                isPaused = true;
            }
        }
        else
        {
            if (isPaused)
            {
                // Resumes audio only when no forced pause is also in effect.
                if (!isForcePaused)
                {
                    audioSource.UnPause();
                }
                isPaused = false;
            }
        }
    }

    public void ForcePauseSound(bool isPause)
    {
        if (isPause)
        {
            if (isPaused == false)
            {
                // Guarded on the clip so a voice that has never played subtracts nothing.
                remainingTime -= audioSource.clip == null ? 0 : audioSource.time;
                audioSource.Pause();
            }
            isForcePaused = true;
        }
        else
        {
            // Lifting a forced pause does not resume a voice that is also normally paused.
            if (!isPaused)
            {
                audioSource.UnPause();
            }
            isForcePaused = false;
        }
    }

    public void ChangeVolume(float volume)
    {
        audioSource.volume = volume;
    }

    public float GetCurrentVolume()
    {
        return audioSource.volume;
    }

    protected virtual void Transform2Dor3D(AudioType audioType)
    {
        audioSource.spatialBlend = audioType switch
        {
            AudioType.BGM => 0,
            AudioType.UISFX => 0,
            AudioType.SFX => 1,
            AudioType.Ambient => 0,
            _ => audioSource.spatialBlend
        };
    }

    protected virtual async UniTask WaitForSoundEnd(float time, CancellationToken cancellationToken = default)
    {
        // A looping clip keeps IsPlaying true until StopSound clears it.
        if (audioSource.loop)
        {
            // 루프 사운드는 끝나지 않으므로 대기하지 않음
            return;
        }

        var elapsedTime = 0f;
        while (elapsedTime < time)
        {
            // Elapsed time uses scaled deltaTime and does not advance while either pause flag is
            // set, so the clip length is measured only over unpaused frames.
            if (!isPaused && !isForcePaused)
            {
                elapsedTime += Time.deltaTime;
            }

            await UniTask.Yield(PlayerLoopTiming.Update, cancellationToken);
        }

        // Cancels this voice's token, which also ends its follow loop.
        _cancellationTokenSource?.Cancel();
        IsPlaying = false;
    }

    public void StopSound(bool isFadeOut = true, float fadeOutTime = 0.5f)
    {
        if (isFadeOut == false) // isFadeOut == false면 페이드 아웃 없이 바로 정지
        {
            audioSource.Stop();
            audioSource.loop = false;
            IsPlaying = false;
            return;
        }

        // IsPlaying stays true for the whole fade, so GetSoundObj treats the voice as busy until
        // it ends.
        audioSource.DOFade(0, fadeOutTime).OnComplete(() =>
        {
            audioSource.Stop();
            audioSource.loop = false;
            IsPlaying = false;
        });
    }
}
