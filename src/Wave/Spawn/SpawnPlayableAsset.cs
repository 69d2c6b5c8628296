/*
 * Lets a Timeline spawn clip carry SpawnPlayableBehaviour settings, and each playable is created
 * with data as its template; ClipCaps.None turns off blending, looping and similar clip features.
 */
using UnityEngine;
using UnityEngine.Playables;
using UnityEngine.Timeline;

namespace Wave.Spawn
{
    public class SpawnPlayableAsset : PlayableAsset, ITimelineClipAsset
    {
        [NotKeyable]
        public SpawnPlayableBehaviour data = new();
    
        public ClipCaps clipCaps => ClipCaps.None;

        public override Playable CreatePlayable(PlayableGraph graph, GameObject owner)
        {
            return ScriptPlayable<SpawnPlayableBehaviour>.Create(graph, data);
        }
    }
}
