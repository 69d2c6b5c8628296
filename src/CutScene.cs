using UnityEngine;
using UnityEngine.Playables;
using UnityEngine.Timeline;

/// <summary>
/// A pooled cutscene: its own director and timeline, and the point the production director's
/// players are placed at. Bind ties the timeline's animation tracks to the cutscene's animators of
/// the same name.
/// </summary>
public class CutScene : MonoBehaviour
{
    [SerializeField] private PlayableDirector _playableDirector;
    [SerializeField] private Transform _spawnPoint;

    public PlayableDirector PlayableDirector => _playableDirector ??= GetComponent<PlayableDirector>();
    public PlayableAsset PlayableAsset => PlayableDirector.playableAsset;
    public Transform SpawnPoint => _spawnPoint != null ? _spawnPoint : transform;

    public void Bind()
    {
        if (PlayableAsset is not TimelineAsset timelineAsset) return;
        var animators = GetComponentsInChildren<Animator>(true);
        foreach (var track in timelineAsset.GetOutputTracks())
        {
            foreach (var animator in animators)
            {
                if (animator.gameObject.name == track.name)
                {
                    PlayableDirector.SetGenericBinding(track, animator);
                    break;
                }
            }
        }
    }

    /// <summary>
    /// Detached from the map it played on, so the cached cutscene outlives the map.
    /// </summary>
    public void OnDirectorStopped(PlayableDirector director)
    {
        transform.SetParent(null);
    }
}
