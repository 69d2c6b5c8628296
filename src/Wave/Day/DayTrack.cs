/*
 * A Timeline track that takes day and night clips and carries a wave id and pillar index.
 */
using UnityEngine.Timeline;

namespace Wave.Day
{
    [TrackClipType(typeof(DayPlayableAsset))]
    [TrackClipType(typeof(NightPlayableAsset))]
    [TrackColor(1.0f, 0.5f, 0.5f)]
    public class DayTrack : TrackAsset
    {
        public string waveId = "None";

        public int pillarIndex = -1;
    }
}
