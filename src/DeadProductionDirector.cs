/*
 * Runs a boss death cutscene from the PlayableDirector on the same object and tears it down once.
 * PlayProduction hides players on the server, binds timeline tracks, starts a per-frame watcher
 * and plays. The end arrives either through the director's stopped event or, for Hold
 * extrapolation, through the watcher seeing time reach the duration. Both routes enter
 * OnPlayableDirectorStopped, which a flag limits to one run per production. Subclasses override
 * BindTrack, UnBindTrack and PlayProduction to bind their own objects, and the pool callbacks stop
 * playback and release Hold-mode bindings.
 */
using System;
using System.Threading;
using _02.Scripts.Entity.StructureEntity.Nexus.UI;
using Unity.Cinemachine;
using Cysharp.Threading.Tasks;
using DG.Tweening;
using Mirror;
using UnityEngine;
using UnityEngine.Playables;
using UnityEngine.Timeline;

public class DeadProductionDirector : NetworkBehaviour, IPoolable
{
    [SerializeField] private float _slowInDuration = 1f;
    [SerializeField] private float _slowOutDuration = 1f;
    [SerializeField] private bool _useCameraBind = true;
    
    private PlayableDirector _playableDirector;
    protected PlayableDirector PlayableDirector => _playableDirector;

    public Vector3 Direction;

    public bool IsPlaying => PlayableDirector.state == UnityEngine.Playables.PlayState.Playing;
    /// <summary>
    /// True once time reaches the end within float.Epsilon. In Hold mode the director keeps holding
    /// the last frame instead of stopping, so this check is how that end is detected.
    /// </summary>
    public bool IsHolding => PlayableDirector.time >= PlayableDirector.duration - float.Epsilon;
    
    private BossBase _bossBase;
    /// <summary>
    /// Found on a parent on first use and cached in the field.
    /// </summary>
    public BossBase BossBase => _bossBase ??= GetComponentInParent<BossBase>(); 
    
    
    protected virtual void Awake()
    {
        _playableDirector = GetComponent<PlayableDirector>();

        // Added at runtime when the object lacks one, so every instance has it.
        if (GetComponent<TimelineAudioPlayer>() == null)
        {
            gameObject.AddComponent<TimelineAudioPlayer>();
        }
        
        // Handles the end for wrap modes that stop playback; Hold mode reaches the same handler
        // through FollowPlayableAsync.
        PlayableDirector.stopped += OnPlayableDirectorStopped;
    }

    protected virtual void OnPlayableDirectorStopped(PlayableDirector director)
    {
        // The stopped event and the Hold watcher can both arrive here. The flag, cleared again in
        // PlayProduction, makes the teardown run once per production.
        if (_productionEnded) return;
        _productionEnded = true;
        
        _followPlayableCancellationTokenSource?.Cancel();
        
        if (NetworkServer.active)
        {
            PlayerManager.Players.ForEach(player => player.Player.IsHide.DeActive(this));
        }
        // In Hold mode the last frame stays applied, so bindings are kept and the boss is not
        // moved here; OnDespawned releases those bindings instead.
        if (PlayableDirector.extrapolationMode != DirectorWrapMode.Hold)
        {
            UnBindTimelineTracks();

            BossBase.MoveToDeadPosition();
        }
        
        RpcHideCinematicCanvas();
        
        // Raised after the canvas is hidden and, outside Hold mode, after the boss has been moved
        // to its dead position.
        OnProductionEnd?.Invoke();
    }
    public event Action OnProductionEnd;
    
    [ClientRpc]
    private void RpcMoveToDeadPosition()
    {
        BossBase.MoveToDeadPosition();
    }
    public void OnDead()
    {
        BossBase.CurrentEntity.OnDeadAnimationEnd();
    }
    
    
    [ServerCallback]
    [ClientRpc]
    private void RpcHideCinematicCanvas()
    {
        CinematicCanvas.Instance.HideCinematicCanvas();
    }

    public virtual void PlayProduction()
    {
        if (NetworkServer.active)
        {
            // Each player is hidden with this director as the source, matching the DeActive(this)
            // call when the production ends.
            PlayerManager.Players.ForEach(player => player.Player.IsHide.Active(this));
        }
        
        // Bindings are set before Play so the rebuilt graph drives the right objects from the
        // first frame.
        BindTimelineTracks();
        
        // Cancels a watcher left from an earlier run before the flag is reset, so the old loop
        // cannot end the new production.
        _followPlayableCancellationTokenSource?.Cancel();
        _productionEnded = false;
        _followPlayableCancellationTokenSource = new CancellationTokenSource();
        FollowPlayableAsync().Forget();
        
        PlayableDirector.Play();
        CinematicCanvas.Instance.ShowCinematicCanvas(ICinematicUI.CinematicUIType.DeadProduction);
    }

    CancellationTokenSource _followPlayableCancellationTokenSource;
    private bool _productionEnded;
    
    private async UniTask FollowPlayableAsync()
    {
        // Runs once per Update. Cancelling the token ends the pending Yield with a cancellation,
        // which ends this loop.
        while (_followPlayableCancellationTokenSource != null && !_followPlayableCancellationTokenSource.IsCancellationRequested)
        {
            if (PlayableDirector == null) break;
            
            // Only Hold mode is checked here; other modes rely on the stopped event.
            if (PlayableDirector.extrapolationMode == DirectorWrapMode.Hold && IsHolding)
            {
                OnPlayableDirectorStopped(PlayableDirector);
                break;
            }
            
            await UniTask.Yield(PlayerLoopTiming.Update, _followPlayableCancellationTokenSource.Token);
        }
    }

    public void CameraShake(float strength)
    {
        ShakeCamera.Instance.GoShake(strength, 0.5f);
    }

    public void DeadSlowEffect(float duration)
    {
        // Uses this director's serialized ramp times; the slow multiplier stays at GoSlow's
        // default.
        DeadSlowEffecter.Instance.GoSlow(duration, _slowInDuration, _slowOutDuration);
    }

    protected virtual void BindTrack(TrackAsset track)
    {
        // Only the track named exactly "Cinemachine Track" is bound, and only when _useCameraBind
        // is set; other tracks are left to subclasses.
        if (track is CinemachineTrack && _useCameraBind && track.name == "Cinemachine Track")
        {
            // Without a scene camera the track keeps its authored binding.
            if (Define.CinemachineCamera == null) return;
            
            PlayableDirector.SetGenericBinding(track, Define.CinemachineCamera.CinemachineBrain);

            foreach (var clip in track.GetClips())
            {
                
                // Shots whose display name is "Main Camera" or "VCam" are pointed at the scene
                // camera through their exposed reference; other shots keep their own cameras.
                if (clip.displayName == "Main Camera" || clip.displayName == "VCam")
                {
                    if ((clip.asset as CinemachineShot) is { } shot)
                    {
                        PlayableDirector.SetReferenceValue(shot.VirtualCamera.exposedName, Define.CinemachineCamera);
                    }
                }
            }
        }
    }
    
    private void BindTimelineTracks()
    {
        var timelineAsset = PlayableDirector.playableAsset as TimelineAsset;
        if (timelineAsset == null) return;

        foreach (TrackAsset track in timelineAsset.GetOutputTracks())
        {
            BindTrack(track);
        }
        // Rebuilding and evaluating make the new bindings take effect at the current time.
        PlayableDirector.RebuildGraph();
        PlayableDirector.Evaluate();
    }

    private void UnBindTimelineTracks()
    {
        var timelineAsset = PlayableDirector.playableAsset as TimelineAsset;
        if (timelineAsset == null) return;

        foreach (TrackAsset track in timelineAsset.GetOutputTracks())
        {
            UnBindTrack(track);
        }
        PlayableDirector.RebuildGraph();
        PlayableDirector.Evaluate();
    }

    protected virtual void UnBindTrack(TrackAsset track)
    {
        // Clears the binding; subclasses call this first and then release their own objects.
        PlayableDirector.SetGenericBinding(track, null);
    }

    // Pooling
    public void OnSpawned()
    {
        PlayableDirector.Stop();
    }
    /// <summary>
    /// Hold mode skipped unbinding at the end, so it happens here before the object goes back to
    /// the pool.
    /// </summary>
    public void OnDespawned()
    {
        PlayableDirector.Stop();
        
        if (PlayableDirector.extrapolationMode == DirectorWrapMode.Hold)
        {
            UnBindTimelineTracks();
        }
        
        _followPlayableCancellationTokenSource?.Cancel();
    }

    public void BlurSound(bool isBlur)
    {
        SoundManager.Instance.BlurBGM(0.2f, isBlur);
    }
}
