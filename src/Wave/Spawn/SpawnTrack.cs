/*
 * A Timeline track that holds SpawnPlayableAsset clips and is drawn in the given colour.
 */
using UnityEngine;
using UnityEngine.Timeline;

namespace Wave.Spawn
{
    [TrackColor(0.1394896f, 0.4411765f, 0.3413077f)]
    [TrackClipType(typeof(SpawnPlayableAsset))]
    public class SpawnTrack : TrackAsset
    {
    }
}
