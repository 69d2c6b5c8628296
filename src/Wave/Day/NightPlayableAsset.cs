using UnityEngine;
using UnityEngine.Playables;
using UnityEngine.Timeline;

namespace Wave.Day
{
    /// <summary>
    /// A Timeline clip asset for night segments. It has no blending or other clip capabilities, and
    /// each playable it creates is cloned from the data template.
    /// </summary>
    public class NightPlayableAsset : PlayableAsset, ITimelineClipAsset
    {
        public ClipCaps clipCaps => ClipCaps.None;

        [NotKeyable]
        public NightPlayableBehaviour data;

        public override Playable CreatePlayable(PlayableGraph graph, GameObject owner)
        {
            return ScriptPlayable<NightPlayableBehaviour>.Create(graph, data);
        }
    }
}
