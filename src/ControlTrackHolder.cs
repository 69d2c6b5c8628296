/*
 * Binds a PlayableDirector's timeline to the scene camera held in Define.CinemachineCamera. Every
 * Cinemachine track is bound to that camera's brain, and clips named "Main Camera" or "VCam" get
 * the camera as their virtual camera. Binding happens in Awake and again whenever SetPlayableAsset
 * swaps the asset, while the other public methods forward play and wipe calls.
 */
using DG.Tweening;
using Unity.Cinemachine;
using UnityEngine;
using UnityEngine.Playables;
using UnityEngine.Timeline;

public class ControlTrackHolder : MonoBehaviour
{
    [SerializeField] private string _trackName = string.Empty;
    
    private PlayableDirector _director;
    public PlayableDirector Director => _director ??= GetComponent<PlayableDirector>();

    public string TrackName => _trackName;

    private void Awake()
    {
        // An empty _trackName falls back to the GameObject's name.
        if (string.IsNullOrEmpty(_trackName))
        {
            _trackName = gameObject.name;
        }
        
        Bind();
    }

    public void SetPlayableAsset(PlayableAsset asset)
    {
        Director.playableAsset = asset;
        Bind();
    }

    public void WipeIn()
    {
        CircleWiper.Instance.WipeIn();
    }

    public void WipeOut()
    {
        CircleWiper.Instance.WipeOut();
    }

    public void Play()
    {
        Director.Play();
    }

    private void Bind()
    {
        var timelineAsset = Director.playableAsset as TimelineAsset;
        // Throws when the asset is missing or is not a TimelineAsset, so both Awake and
        // SetPlayableAsset need a timeline assigned.
        if (timelineAsset == null)
        {
            throw new System.Exception("playableDirector.playableAsset is null or not TimelineAsset");
        }

        var tracks = timelineAsset.GetOutputTracks();
        
        foreach (var track in tracks)
        {
            if (track is CinemachineTrack)
            {
                if (Define.CinemachineCamera == null)
                {
                    Debug.LogError("CinemachineCamera is not set in Define.");
                    // Returns rather than continuing, so any later tracks stay unbound as well.
                    return;
                }
                
                Director.SetGenericBinding(track, Define.CinemachineCamera.CinemachineBrain);

                foreach (var clip in track.GetClips())
                {
                    if (clip.displayName == "Main Camera" || clip.displayName == "VCam")
                    {
                        var shot = clip.asset as CinemachineShot;
                        if (shot == null)
                        {
                            continue;
                        }
                        
                        // Sets the exposed reference by the shot's exposed name, so the clip
                        // resolves to the scene camera when it plays.
                        Director.SetReferenceValue(shot.VirtualCamera.exposedName, Define.CinemachineCamera);
                    }
                }
            }    
        }
    }
}
