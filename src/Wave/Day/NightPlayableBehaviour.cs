/*
 * A Timeline behaviour for the night clip. When the graph starts, it passes the clip's length to
 * the WaveManager as night time. When play reaches the clip, the server skips the cycle forward if
 * it is not already Night. On each frame it continues the shared timer from the end of the day.
 */
using Mirror;
using UnityEngine.Playables;

namespace Wave.Day
{
    [System.Serializable]
    public class NightPlayableBehaviour : PlayableBehaviour
    {
        public override void OnGraphStart(Playable playable)
        {
            base.OnGraphStart(playable);

            if (!UnityEngine.Application.isPlaying)
                return;

            var director = playable.GetGraph().GetResolver() as PlayableDirector;
            if (director == null)
                return;

            var waveManager = director.GetComponent<WaveManager>();
            waveManager.SetNight((float)playable.GetDuration());
        }
        
        public override void OnBehaviourPlay(Playable playable, FrameData info)
        {
            base.OnBehaviourPlay(playable, info);

            if (!DayCycleManager.IsExist)
                return;

            // Only the server skips, and only when the cycle is not Night and no change is already
            // in progress.
            if( DayCycleManager.Instance.DayCycleType != DayCycleType.Night 
                && !DayCycleManager.Instance.IsChangingState
                && NetworkServer.active )
            {
                DayCycleManager.Instance.SkipCycle();
            }
        }

        public override void ProcessFrame(Playable playable, FrameData info, object playerData)
        {
            base.ProcessFrame(playable, info, playerData);

            if (!DayCycleManager.IsExist)
                return;

            // Night time is counted after DayTime. With a DayTime of 60, for example, 5 seconds
            // into the night clip sets the timer to 65.
            DayCycleManager.Instance.SetTimer(DayCycleManager.Instance.DayTime + (float)playable.GetTime());
        }
    }
}
