// Stand-in for UnityEngine.Playables.PlayableDirector: plays a TimelineAsset's clips each frame (OnGraphStart, OnBehaviourPlay, ProcessFrame, OnBehaviourPause, OnGraphStop) by its wrap mode.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.Timeline;

namespace UnityEngine.Playables
{
    public class PlayableDirector : Behaviour, IExposedPropertyTable
    {
        sealed class ClipRun
        {
            public TrackAsset Track;
            public TimelineClip Clip;
            public Playable Playable;
            public bool Active;
        }

        // Bindings and references are copied to an instance made by Instantiate; the graph and its play state are not.
        sealed class Table
        {
            public Dictionary<Object, Object> Bindings = new();
            public Dictionary<PropertyName, Object> References = new();
        }

        sealed class Run
        {
            public PlayState State;
            public double Time;
            public PlayableGraph Graph;
            public List<ClipRun> Clips;
            public List<(TrackAsset track, IMarker marker)> Markers;
        }

        static readonly List<PlayableDirector> s_Playing = new();

        Table _table;
        Run _run;
        int _tableOwner, _runOwner;
        [SerializeField] PlayableAsset _asset;

        Table T => ModuleLoop.Own(this, ref _table, ref _tableOwner, t => new Table { Bindings = new(t.Bindings), References = new(t.References) });
        Run R => ModuleLoop.Own(this, ref _run, ref _runOwner);

        // A new asset drops the graph of the old one; Play starts the new one from the start.
        public PlayableAsset playableAsset
        {
            get => _asset;
            set
            {
                if (ReferenceEquals(value, _asset)) return;
                if (R.Clips != null) Teardown();
                R.State = PlayState.Paused;
                s_Playing.Remove(this);
                R.Time = 0;
                _asset = value;
            }
        }
        public PlayState state => R.State;
        public DirectorWrapMode extrapolationMode { get; set; }
        public double duration => playableAsset != null ? playableAsset.duration : 0;
        public double time { get => R.Time; set => R.Time = value; }

        public event Action<PlayableDirector> played;
        public event Action<PlayableDirector> paused;
        public event Action<PlayableDirector> stopped;

        internal override void AfterClone()
        {
            base.AfterClone();
            played = paused = stopped = null;
        }

        public void Play()
        {
            if (playableAsset == null || state == PlayState.Playing) return;
            if (R.Clips == null)
            {
                Build();
                foreach (var run in R.Clips) Behaviour(run)?.OnGraphStart(run.Playable);
            }
            R.State = PlayState.Playing;
            if (!s_Playing.Contains(this)) s_Playing.Add(this);
            ModuleLoop.Hook();
            played?.Invoke(this);
        }

        public void Pause()
        {
            if (state != PlayState.Playing) return;
            R.State = PlayState.Paused;
            s_Playing.Remove(this);
            foreach (var run in R.Clips) Exit(run, 0);
            paused?.Invoke(this);
        }

        public void Stop()
        {
            R.State = PlayState.Paused;
            s_Playing.Remove(this);
            if (R.Clips == null) return;
            Teardown();
            R.Time = 0;
            stopped?.Invoke(this);
        }

        public void RebuildGraph()
        {
            if (R.Clips == null) return;
            Teardown();
            Build();
            foreach (var run in R.Clips) Behaviour(run)?.OnGraphStart(run.Playable);
        }

        public void Evaluate()
        {
            // Does nothing unless playing, whereas Unity's Evaluate also samples a paused director
            // at its current time.
            if (state == PlayState.Playing) Advance(R.Time, 0);
        }

        public void SetGenericBinding(Object key, Object value)
        {
            if (key is null) return;
            if (value is null) T.Bindings.Remove(key); else T.Bindings[key] = value;
        }

        public Object GetGenericBinding(Object key) => key is not null && T.Bindings.TryGetValue(key, out var v) ? v : null;

        public void SetReferenceValue(PropertyName id, Object value) => T.References[id] = value;
        public Object GetReferenceValue(PropertyName id, out bool idValid) { idValid = T.References.TryGetValue(id, out var v); return v; }
        public void ClearReferenceValue(PropertyName id) => T.References.Remove(id);

        static IPlayableBehaviour Behaviour(ClipRun run) => run.Playable.Node?.Behaviour;

        void Build()
        {
            var graph = R.Graph = PlayableGraph.Create();
            graph.Data.Resolver = this;
            var clips = R.Clips = new List<ClipRun>();
            R.Markers = new List<(TrackAsset, IMarker)>();
            var timeline = playableAsset as TimelineAsset;
            if (timeline == null)
            {
                clips.Add(new ClipRun { Clip = new TimelineClip { asset = playableAsset, duration = playableAsset.duration }, Playable = playableAsset.CreatePlayable(graph, gameObject) });
                return;
            }
            // Each clip gets its own playable with no track mixer, whereas Unity's timeline puts
            // each track's clips under a mixer playable that weighs them.
            foreach (var track in timeline.GetOutputTracks())
            {
                if (IsMuted(track)) continue;
                foreach (var clip in track.GetClips())
                {
                    if (clip.asset is not IPlayableAsset asset) continue;
                    var playable = asset.CreatePlayable(graph, gameObject);
                    playable.SetDuration(clip.duration);
                    clips.Add(new ClipRun { Track = track, Clip = clip, Playable = playable });
                }
                foreach (var marker in track.markers) R.Markers.Add((track, marker));
            }
        }

        static bool IsMuted(TrackAsset track)
        {
            for (var t = track; t != null; t = t.parent) if (t.muted) return true;
            return false;
        }

        void Teardown()
        {
            var clips = R.Clips;
            R.Clips = null;
            R.Markers = null;
            R.Graph = default;
            foreach (var run in clips) Exit(run, 0);
            foreach (var run in clips) Behaviour(run)?.OnGraphStop(run.Playable);
        }

        void Exit(ClipRun run, float deltaTime)
        {
            if (!run.Active) return;
            run.Active = false;
            Behaviour(run)?.OnBehaviourPause(run.Playable, new FrameData { deltaTime = deltaTime });
        }

        // Moves the director from its time by deltaTime: clips entered, processed and left, markers passed, then the wrap mode at the end.
        void Advance(double from, float deltaTime)
        {
            double to = from + deltaTime;
            double end = duration;
            bool atEnd = deltaTime > 0 && to >= end;
            if (atEnd) to = end;
            R.Time = to;
            var info = new FrameData { deltaTime = deltaTime };
            var runs = R.Clips;
            foreach (var run in runs)
            {
                if (R.Clips != runs) return;
                // Clip pre- and post-extrapolation are ignored: a clip runs only inside its own
                // span, whereas Unity can hold or loop it past its ends.
                bool inside = to >= run.Clip.start && to < run.Clip.end;
                if (!inside)
                {
                    if (run.Active)
                    {
                        run.Playable.SetTime(to >= run.Clip.end ? run.Clip.duration : 0);
                        Exit(run, deltaTime);
                    }
                    continue;
                }
                run.Playable.SetTime(to - run.Clip.start);
                if (!run.Active)
                {
                    run.Active = true;
                    Behaviour(run)?.OnBehaviourPlay(run.Playable, info);
                }
                Behaviour(run)?.ProcessFrame(run.Playable, info, run.Track != null ? GetGenericBinding(run.Track) : null);
            }
            if (R.Clips != runs) return;
            if (deltaTime > 0) Notify(from, to);
            if (!atEnd || state != PlayState.Playing) return;
            switch (extrapolationMode)
            {
                case DirectorWrapMode.Loop:
                    R.Time = end > 0 ? (from + deltaTime) % end : 0;
                    if (R.Time > 0) Advance(0, (float)R.Time);
                    break;
                case DirectorWrapMode.None:
                    Stop();
                    break;
            }
        }

        void Notify(double from, double to)
        {
            foreach (var (track, marker) in R.Markers)
            {
                if (marker is not INotification notification || marker.time <= from && !(from == 0 && marker.time == 0) || marker.time > to) continue;
                var target = GetGenericBinding(track) switch { GameObject go => go, Component c => c.gameObject, _ => gameObject };
                if (target == null) continue;
                // Receivers get a default origin and a null context, whereas Unity passes the
                // playable that emitted the marker.
                foreach (var receiver in target.GetComponents<INotificationReceiver>())
                    receiver.OnNotify(default, notification, null);
            }
        }

        // Called once per frame by the engine's player loop: every playing director moves by the frame's delta time.
        internal static void UpdateAll()
        {
            foreach (var director in s_Playing.ToArray())
            {
                if (director == null) { s_Playing.Remove(director); continue; }
                // Always scaled Time.deltaTime; Unity moves each director by its timeUpdateMode,
                // which may be unscaled, audio-clock or manual.
                if (director.state == PlayState.Playing && director.isActiveAndEnabled) ModuleLoop.Safe(() => director.Advance(director.R.Time, Time.deltaTime));
            }
        }
    }
}
