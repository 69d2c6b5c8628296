/*
 * Lets a Timeline clip carry a serialized DayPlayableBehaviour, and each playable made for the
 * clip is created with the data field as its template.
 */
using UnityEngine;
using UnityEngine.Playables;
using UnityEngine.Timeline;

namespace Wave.Day
{
    public class DayPlayableAsset : PlayableAsset, ITimelineClipAsset
    {
        [NotKeyable]
        public DayPlayableBehaviour data;
    
        public ClipCaps clipCaps => ClipCaps.None;

        public override Playable CreatePlayable(PlayableGraph graph, GameObject owner)
        {
            return ScriptPlayable<DayPlayableBehaviour>.Create(graph, data);
        }
    }
}
