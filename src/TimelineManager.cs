/*
 * Holds a cinematic flag for the scene and plays this object's PlayableDirector. GoAction sets the
 * flag and plays, while StopAction only clears the flag.
 */
using UnityEngine;
using UnityEngine.Playables;

[SingletonLifeTime(LifeTime.Scene)]
public class TimelineManager : MonoSingleton<TimelineManager>
{
    private bool _isCinematic;
    private PlayableDirector playableDirector;

    void Start()
    {
        playableDirector = GetComponent<PlayableDirector>();
    }

    public bool GetIsCinematic()
    {
        return _isCinematic;
    }

    public void SetIsCinematic(bool value)
    {
        _isCinematic = value;
    }

    public void StopAction()
    {
        _isCinematic = false;
    }

    public void GoAction()
    {
        _isCinematic = true;
        // Needs Start to have run, since the director is only fetched there.
        playableDirector.Play();
    }
}
