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

        static readonly List<PlayableDirector> s_Playing = new();

        readonly Dictionary<Object, Object> _bindings = new();
        readonly Dictionary<PropertyName, Object> _references = new();
        PlayableGraph _graph;
        List<ClipRun> _runs;
        List<(TrackAsset track, IMarker marker)> _markers;
        double _time;

        public PlayableAsset playableAsset { get; set; }
        public PlayState state { get; private set; }
        public DirectorWrapMode extrapolationMode { get; set; }
        public double duration => playableAsset != null ? playableAsset.duration : 0;
        public double time { get => _time; set => _time = value; }

        public event Action<PlayableDirector> played;
        public event Action<PlayableDirector> paused;
        public event Action<PlayableDirector> stopped;

        public void Play()
        {
            if (playableAsset == null || state == PlayState.Playing) return;
            if (_runs == null)
            {
                Build();
                foreach (var run in _runs) Behaviour(run)?.OnGraphStart(run.Playable);
            }
            state = PlayState.Playing;
            if (!s_Playing.Contains(this)) s_Playing.Add(this);
            ModuleLoop.Hook();
            played?.Invoke(this);
        }

        public void Pause()
        {
            if (state != PlayState.Playing) return;
            state = PlayState.Paused;
            s_Playing.Remove(this);
            foreach (var run in _runs) Exit(run, 0);
            paused?.Invoke(this);
        }

        public void Stop()
        {
            state = PlayState.Paused;
            s_Playing.Remove(this);
            if (_runs == null) return;
            Teardown();
            _time = 0;
            stopped?.Invoke(this);
        }

        public void RebuildGraph()
        {
            if (_runs == null) return;
            Teardown();
            Build();
            foreach (var run in _runs) Behaviour(run)?.OnGraphStart(run.Playable);
        }

        public void Evaluate()
        {
            if (state == PlayState.Playing) Advance(_time, 0);
        }

        public void SetGenericBinding(Object key, Object value)
        {
            if (key is null) return;
            if (value is null) _bindings.Remove(key); else _bindings[key] = value;
        }

        public Object GetGenericBinding(Object key) => key is not null && _bindings.TryGetValue(key, out var v) ? v : null;

        public void SetReferenceValue(PropertyName id, Object value) => _references[id] = value;
        public Object GetReferenceValue(PropertyName id, out bool idValid) { idValid = _references.TryGetValue(id, out var v); return v; }
        public void ClearReferenceValue(PropertyName id) => _references.Remove(id);

        static IPlayableBehaviour Behaviour(ClipRun run) => run.Playable.Node?.Behaviour;

        void Build()
        {
            _graph = PlayableGraph.Create();
            _graph.Data.Resolver = this;
            _runs = new List<ClipRun>();
            _markers = new List<(TrackAsset, IMarker)>();
            var timeline = playableAsset as TimelineAsset;
            if (timeline == null)
            {
                _runs.Add(new ClipRun { Clip = new TimelineClip { asset = playableAsset, duration = playableAsset.duration }, Playable = playableAsset.CreatePlayable(_graph, gameObject) });
                return;
            }
            foreach (var track in timeline.GetOutputTracks())
            {
                if (IsMuted(track)) continue;
                foreach (var clip in track.GetClips())
                {
                    if (clip.asset is not IPlayableAsset asset) continue;
                    var playable = asset.CreatePlayable(_graph, gameObject);
                    playable.SetDuration(clip.duration);
                    _runs.Add(new ClipRun { Track = track, Clip = clip, Playable = playable });
                }
                foreach (var marker in track.markers) _markers.Add((track, marker));
            }
        }

        static bool IsMuted(TrackAsset track)
        {
            for (var t = track; t != null; t = t.parent) if (t.muted) return true;
            return false;
        }

        void Teardown()
        {
            foreach (var run in _runs) Exit(run, 0);
            foreach (var run in _runs) Behaviour(run)?.OnGraphStop(run.Playable);
            _runs = null;
            _markers = null;
            _graph = default;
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
            _time = to;
            var info = new FrameData { deltaTime = deltaTime };
            var runs = _runs;
            foreach (var run in runs)
            {
                if (_runs != runs) return;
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
            if (_runs != runs) return;
            if (deltaTime > 0) Notify(from, to);
            if (!atEnd || state != PlayState.Playing) return;
            switch (extrapolationMode)
            {
                case DirectorWrapMode.Loop:
                    _time = end > 0 ? (from + deltaTime) % end : 0;
                    if (end > 0 && _time > 0) Advance(0, (float)_time);
                    break;
                case DirectorWrapMode.None:
                    Stop();
                    break;
            }
        }

        void Notify(double from, double to)
        {
            foreach (var (track, marker) in _markers)
            {
                if (marker is not INotification notification || marker.time <= from && !(from == 0 && marker.time == 0) || marker.time > to) continue;
                var target = GetGenericBinding(track) switch { GameObject go => go, Component c => c.gameObject, _ => gameObject };
                if (target == null) continue;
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
                if (director.state == PlayState.Playing && director.isActiveAndEnabled) director.Advance(director._time, Time.deltaTime);
            }
        }
    }
}
