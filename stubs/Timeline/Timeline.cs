// Stand-in for UnityEngine.Timeline: timeline assets, tracks, clips and markers that a PlayableDirector plays.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.Playables;

namespace UnityEngine.Timeline
{
    [Flags]
    public enum ClipCaps { None = 0, Looping = 1, Extrapolation = 2, ClipIn = 4, SpeedMultiplier = 8, Blending = 16, AutoScale = 32, All = ~None }

    public interface ITimelineClipAsset
    {
        ClipCaps clipCaps { get; }
    }

    public interface IMarker
    {
        double time { get; set; }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public class TrackColorAttribute : Attribute
    {
        public TrackColorAttribute(float r, float g, float b) { }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class TrackClipTypeAttribute : Attribute
    {
        public TrackClipTypeAttribute(Type clipClass) { }
    }

    [AttributeUsage(AttributeTargets.Field | AttributeTargets.Property)]
    public class NotKeyableAttribute : Attribute { }

    public class TimelineClip
    {
        public Object asset { get; set; }
        public double start { get; set; }
        public double duration { get; set; }
        public double end => start + duration;
        public string displayName { get; set; }
    }

    public abstract class Marker : ScriptableObject, IMarker
    {
        public double time { get; set; }
    }

    public abstract class TrackAsset : PlayableAsset
    {
        internal readonly List<TimelineClip> clips = new();
        internal readonly List<IMarker> markers = new();
        internal readonly List<TrackAsset> children = new();

        public bool muted { get; set; }
        public TrackAsset parent { get; internal set; }

        public IEnumerable<TimelineClip> GetClips() => clips;
        public IEnumerable<TrackAsset> GetChildTracks() => children;

        public TimelineClip CreateClip<T>() where T : ScriptableObject, IPlayableAsset
        {
            var asset = CreateInstance<T>();
            var d = asset.duration;
            var clip = new TimelineClip
            {
                asset = asset, displayName = typeof(T).Name,
                start = clips.Count == 0 ? 0 : clips.Max(c => c.end),
                duration = double.IsInfinity(d) || d <= 0 ? 5 : d,
            };
            clips.Add(clip);
            return clip;
        }

        public T CreateMarker<T>(double time) where T : ScriptableObject, IMarker
        {
            var marker = CreateInstance<T>();
            marker.time = time;
            markers.Add(marker);
            return marker;
        }

        public override double duration => clips.Count == 0 && markers.Count == 0 ? 0
            : Math.Max(clips.Count == 0 ? 0 : clips.Max(c => c.end), markers.Count == 0 ? 0 : markers.Max(m => m.time));

        public override IEnumerable<PlayableBinding> outputs { get { yield return new PlayableBinding { sourceObject = this }; } }

        public override Playable CreatePlayable(PlayableGraph graph, GameObject owner) => Playable.Create(graph);
    }

    public class TimelineAsset : PlayableAsset
    {
        readonly List<TrackAsset> _tracks = new();

        public IEnumerable<TrackAsset> GetOutputTracks()
        {
            foreach (var track in _tracks)
                foreach (var t in Flatten(track)) yield return t;
        }

        static IEnumerable<TrackAsset> Flatten(TrackAsset track)
        {
            yield return track;
            foreach (var child in track.children)
                foreach (var t in Flatten(child)) yield return t;
        }

        public T CreateTrack<T>() where T : TrackAsset, new() => CreateTrack<T>(null, null);

        public T CreateTrack<T>(TrackAsset parent, string name) where T : TrackAsset, new()
        {
            var track = CreateInstance<T>();
            track.name = name ?? typeof(T).Name;
            track.parent = parent;
            if (parent != null) parent.children.Add(track); else _tracks.Add(track);
            return track;
        }

        public override double duration => GetOutputTracks().Select(t => t.duration).DefaultIfEmpty(0).Max();

        public override IEnumerable<PlayableBinding> outputs => GetOutputTracks().SelectMany(t => t.outputs);

        /// <summary>
        /// Unity builds the timeline's playable with a mixer for each track and a playable for each
        /// clip; this returns one bare playable with no inputs, so nothing on the tracks runs when
        /// it is played.
        /// </summary>
        public override Playable CreatePlayable(PlayableGraph graph, GameObject owner) => Playable.Create(graph);
    }

    public class AnimationTrack : TrackAsset { }

    public class AudioTrack : TrackAsset { }

    public class ControlTrack : TrackAsset { }

    public class AudioPlayableAsset : PlayableAsset
    {
        public AudioClip clip { get; set; }
        public override double duration => clip != null ? clip.length : base.duration;
        /// <summary>
        /// Returns a bare playable rather than the audio clip playable Unity creates, so no sound
        /// plays.
        /// </summary>
        public override Playable CreatePlayable(PlayableGraph graph, GameObject owner) => Playable.Create(graph);
    }
}
