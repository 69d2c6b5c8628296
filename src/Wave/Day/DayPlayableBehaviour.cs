/*
 * A Timeline behaviour for the day clip. When the graph starts, it passes the clip's length to the
 * WaveManager on the director. When play reaches the clip in combat mode, it forces the day cycle
 * back to Day. On each frame it sets the cycle timer to the clip's local time.
 */
using Mirror;
using UnityEngine.Playables;

namespace Wave.Day
{
    [System.Serializable]
    public class DayPlayableBehaviour : PlayableBehaviour
    {
        public override void OnGraphStart(Playable playable)
        {
            base.OnGraphStart(playable);

            // Skipped in edit mode, so scrubbing the timeline in the editor does not touch the
            // WaveManager.
            if (!UnityEngine.Application.isPlaying)
                return;

            // The resolver is the director that plays this graph, and the WaveManager is looked up
            // on that same object.
            var director = playable.GetGraph().GetResolver() as PlayableDirector;
            if (director == null)
                return;

            var waveManager = director.GetComponent<WaveManager>();
            waveManager.SetDay((float)playable.GetDuration());
        }

        public override void OnBehaviourPlay(Playable playable, FrameData info)
        {
            base.OnBehaviourPlay(playable, info);

            if (!DayCycleManager.IsExist)
                return;

            // A reset happens only when the cycle is not already changing state, so it does not
            // interrupt a transition in progress.
            if (MonoSingleton<GameStateManager>.Instance.IsCombatMode.CurrentValue
                && !DayCycleManager.Instance.IsChangingState
                && DayCycleManager.Instance.DayCycleType != DayCycleType.Day) //Combat 타입에 진입했는데 DayCycleType이 Day가 아니면 그냥 Day로 초기화
            {
                DayCycleManager.Instance.ResetDay();
            }
        }

        public override void ProcessFrame(Playable playable, FrameData info, object playerData)
        {
            base.ProcessFrame(playable, info, playerData);

            if (!DayCycleManager.IsExist)
                return;

            // The day timer runs from zero at the clip start, so 12 seconds into the clip sets it
            // to 12.
            DayCycleManager.Instance.SetTimer((float)playable.GetTime());
        }
    }
}
