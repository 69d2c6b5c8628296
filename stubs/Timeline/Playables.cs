// Stand-in for UnityEngine.Playables: playables, their graph and behaviours, as the director plays them.
using System;
using System.Collections.Generic;

namespace UnityEngine.Playables
{
    public enum PlayState { Paused = 0, Playing = 1 }
    public enum DirectorWrapMode { Hold = 0, Loop = 1, None = 2 }

    /// <summary>
    /// Unlike Unity's IPlayableBehaviour, this interface has no OnPlayableCreate, OnPlayableDestroy
    /// or PrepareFrame, so a behaviour here gets only these five calls.
    /// </summary>
    public interface IPlayableBehaviour
    {
        void OnGraphStart(Playable playable);
        void OnGraphStop(Playable playable);
        void OnBehaviourPlay(Playable playable, FrameData info);
        void OnBehaviourPause(Playable playable, FrameData info);
        void ProcessFrame(Playable playable, FrameData info, object playerData);
    }

    public interface IPlayableAsset
    {
        double duration { get; }
        IEnumerable<PlayableBinding> outputs { get; }
        Playable CreatePlayable(PlayableGraph graph, GameObject owner);
    }

    public struct FrameData
    {
        public float deltaTime { get; internal set; }
    }

    public struct PlayableBinding
    {
        public static readonly double DefaultDuration = double.PositiveInfinity;
        public Object sourceObject { get; set; }
    }

    // The graph's state: its resolver (the director).
    internal sealed class GraphData
    {
        public IExposedPropertyTable Resolver;
    }

    internal sealed class PlayableNode
    {
        public GraphData Graph;
        public IPlayableBehaviour Behaviour;
        public double Time;
        public double Duration = double.MaxValue;
    }

    public struct PlayableGraph
    {
        internal GraphData Data;

        public static PlayableGraph Create() => new PlayableGraph { Data = new GraphData() };
        public IExposedPropertyTable GetResolver() => Data?.Resolver;
    }

    public struct Playable
    {
        internal PlayableNode Node;

        /// <summary>
        /// inputCount is ignored and the playable gets no inputs, whereas Unity's Playable.Create
        /// gives it that many input ports.
        /// </summary>
        public static Playable Create(PlayableGraph graph, int inputCount = 0) => new Playable { Node = Make(graph, null) };

        internal static PlayableNode Make(PlayableGraph graph, IPlayableBehaviour behaviour) => new PlayableNode { Graph = graph.Data, Behaviour = behaviour };

        public PlayableGraph GetGraph() => new PlayableGraph { Data = Node?.Graph };
        public double GetTime() => Node?.Time ?? 0;
        public void SetTime(double value) { if (Node != null) Node.Time = value; }
        public double GetDuration() => Node?.Duration ?? 0;
        public void SetDuration(double value) { if (Node != null) Node.Duration = value; }
    }

    public struct ScriptPlayable<T> where T : class, IPlayableBehaviour, new()
    {
        internal PlayableNode Node;

        // Each playable gets its own copy of the template, as the engine copies the serialized behaviour.
        public static ScriptPlayable<T> Create(PlayableGraph graph, T template, int inputCount = 0)
        {
            // inputCount is ignored here too, and OnPlayableCreate is never called on the copy,
            // which Unity calls when it creates the playable.
            var behaviour = template == null ? new T() : (T)Copy.Invoke(template, null);
            return new ScriptPlayable<T> { Node = Playable.Make(graph, behaviour) };
        }

        static readonly System.Reflection.MethodInfo Copy = typeof(object).GetMethod("MemberwiseClone", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic);

        public PlayableGraph GetGraph() => new PlayableGraph { Data = Node?.Graph };
        public double GetTime() => Node?.Time ?? 0;
        public double GetDuration() => Node?.Duration ?? 0;

        public static implicit operator Playable(ScriptPlayable<T> playable) => new Playable { Node = playable.Node };
    }

    [Serializable]
    public abstract class PlayableBehaviour : IPlayableBehaviour
    {
        public virtual void OnGraphStart(Playable playable) { }
        public virtual void OnGraphStop(Playable playable) { }
        public virtual void OnBehaviourPlay(Playable playable, FrameData info) { }
        public virtual void OnBehaviourPause(Playable playable, FrameData info) { }
        public virtual void ProcessFrame(Playable playable, FrameData info, object playerData) { }
    }

    public abstract class PlayableAsset : ScriptableObject, IPlayableAsset
    {
        public abstract Playable CreatePlayable(PlayableGraph graph, GameObject owner);
        public virtual double duration => PlayableBinding.DefaultDuration;
        public virtual IEnumerable<PlayableBinding> outputs { get { yield break; } }
    }

    public interface INotification
    {
        PropertyName id { get; }
    }

    public interface INotificationReceiver
    {
        void OnNotify(Playable origin, INotification notification, object context);
    }
}
