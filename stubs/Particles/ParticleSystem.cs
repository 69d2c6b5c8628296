// Stand-in for UnityEngine.ParticleSystem: modules hold what is set; a played system emits for its duration (or until stopped, if looping), then stays alive for its start lifetime, drawing nothing.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum ParticleSystemStopBehavior { StopEmittingAndClear = 0, StopEmitting = 1 }
    public enum ParticleSystemStopAction { None = 0, Disable = 1, Destroy = 2, Callback = 3 }
    public enum ParticleSystemCurveMode { Constant = 0, Curve = 1, TwoCurves = 2, TwoConstants = 3 }
    public enum ParticleSystemGradientMode { Color = 0, Gradient = 1, TwoColors = 2, TwoGradients = 3, RandomColor = 4 }
    public enum ParticleSystemCustomData { Custom1 = 0, Custom2 = 1 }

    public class ParticleSystemRenderer : Renderer { }

    public sealed class ParticleSystem : Component
    {
        public struct MinMaxCurve
        {
            public ParticleSystemCurveMode mode { get; set; }
            public float constant { get => constantMax; set { constantMax = value; constantMin = value; } }
            public float constantMin { get; set; }
            public float constantMax { get; set; }
            public AnimationCurve curve { get; set; }

            public MinMaxCurve(float constant) : this() { this.constant = constant; }
            public MinMaxCurve(float min, float max) : this() { mode = ParticleSystemCurveMode.TwoConstants; constantMin = min; constantMax = max; }
            public static implicit operator MinMaxCurve(float constant) => new MinMaxCurve(constant);
        }

        public struct MinMaxGradient
        {
            public ParticleSystemGradientMode mode { get; set; }
            public Color color { get => colorMax; set { colorMax = value; colorMin = value; } }
            public Color colorMin { get; set; }
            public Color colorMax { get; set; }
            public Gradient gradient { get; set; }

            public MinMaxGradient(Color color) : this() { this.color = color; }
            public MinMaxGradient(Color min, Color max) : this() { mode = ParticleSystemGradientMode.TwoColors; colorMin = min; colorMax = max; }
            public MinMaxGradient(Gradient gradient) : this() { mode = ParticleSystemGradientMode.Gradient; this.gradient = gradient; }
            public static implicit operator MinMaxGradient(Color color) => new MinMaxGradient(color);
            public static implicit operator MinMaxGradient(Gradient gradient) => new MinMaxGradient(gradient);
        }

        public struct Burst
        {
            public float time { get; set; }
            public MinMaxCurve count { get; set; }
            public int cycleCount { get; set; }
            public float repeatInterval { get; set; }

            public Burst(float time, MinMaxCurve count) : this() { this.time = time; this.count = count; cycleCount = 1; }
            public Burst(float time, MinMaxCurve count, int cycleCount, float repeatInterval) : this(time, count) { this.cycleCount = cycleCount; this.repeatInterval = repeatInterval; }
        }

        public struct Particle
        {
            public Vector3 position { get; set; }
            public float remainingLifetime { get; set; }
            public Color32 startColor { get; set; }
            /// <summary>
            /// Always gives the start colour in this stub; the engine's GetCurrentColor applies the
            /// system's colour modules over the particle's lifetime.
            /// </summary>
            public Color32 GetCurrentColor(ParticleSystem system) => startColor;
        }

        // The modules are views on the system's settings, as in the engine: a copy still writes to the system.
        internal sealed class Settings
        {
            public float duration = 5f;
            public bool loop = true, useUnscaledTime, playOnAwake = true;
            public int maxParticles = 1000;
            public MinMaxCurve startLifetime = 5f, startSpeed = 5f, startSize = 1f, rateOverTime = 10f, radius = 1f, x, y, z;
            public MinMaxGradient startColor = Color.white;
            public ParticleSystemStopAction stopAction;
            public bool emissionEnabled = true, shapeEnabled = true, velocityEnabled, customDataEnabled;
            public readonly List<Burst> bursts = new();
            public Vector3 shapePosition, shapeScale = Vector3.one;
            public SpriteRenderer shapeSpriteRenderer;
            public readonly List<Sprite> sprites = new();
            public readonly Dictionary<(ParticleSystemCustomData, int), MinMaxCurve> custom = new();
            public readonly Dictionary<ParticleSystemCustomData, int> customCount = new();

            public Settings Copy()
            {
                var c = new Settings();
                foreach (var f in typeof(Settings).GetFields()) if (!f.IsInitOnly) f.SetValue(c, f.GetValue(this));
                c.bursts.AddRange(bursts); c.sprites.AddRange(sprites);
                foreach (var kv in custom) c.custom[kv.Key] = kv.Value;
                foreach (var kv in customCount) c.customCount[kv.Key] = kv.Value;
                return c;
            }
        }

        // Play state is runtime state: an instance made by Instantiate starts stopped, with a copy of the settings.
        sealed class Run
        {
            public bool Playing, Emitting, Paused, Stepping;
            public float Time, AliveUntil;
        }

        public struct MainModule
        {
            internal Settings s;
            public float duration { get => s.duration; set => s.duration = value; }
            public bool loop { get => s.loop; set => s.loop = value; }
            public int maxParticles { get => s.maxParticles; set => s.maxParticles = value; }
            public bool useUnscaledTime { get => s.useUnscaledTime; set => s.useUnscaledTime = value; }
            public MinMaxCurve startLifetime { get => s.startLifetime; set => s.startLifetime = value; }
            public MinMaxCurve startSpeed { get => s.startSpeed; set => s.startSpeed = value; }
            public MinMaxCurve startSize { get => s.startSize; set => s.startSize = value; }
            public MinMaxGradient startColor { get => s.startColor; set => s.startColor = value; }
            public ParticleSystemStopAction stopAction { get => s.stopAction; set => s.stopAction = value; }
            public bool playOnAwake { get => s.playOnAwake; set => s.playOnAwake = value; }
        }

        public struct EmissionModule
        {
            internal Settings s;
            public bool enabled { get => s.emissionEnabled; set => s.emissionEnabled = value; }
            public MinMaxCurve rateOverTime { get => s.rateOverTime; set => s.rateOverTime = value; }
            public float rateOverTimeMultiplier { get => s.rateOverTime.constantMax; set { var c = s.rateOverTime; c.constantMax = value; s.rateOverTime = c; } }
            public int burstCount => s.bursts.Count;
            public void SetBurst(int index, Burst burst) { while (s.bursts.Count <= index) s.bursts.Add(default); s.bursts[index] = burst; }
            public void SetBursts(Burst[] bursts) { s.bursts.Clear(); s.bursts.AddRange(bursts); }
        }

        public struct ShapeModule
        {
            internal Settings s;
            public bool enabled { get => s.shapeEnabled; set => s.shapeEnabled = value; }
            public float radius { get => s.radius.constant; set => s.radius = value; }
            public Vector3 position { get => s.shapePosition; set => s.shapePosition = value; }
            public Vector3 scale { get => s.shapeScale; set => s.shapeScale = value; }
            public SpriteRenderer spriteRenderer { get => s.shapeSpriteRenderer; set => s.shapeSpriteRenderer = value; }
        }

        public struct VelocityOverLifetimeModule
        {
            internal Settings s;
            public bool enabled { get => s.velocityEnabled; set => s.velocityEnabled = value; }
            public MinMaxCurve x { get => s.x; set => s.x = value; }
            public MinMaxCurve y { get => s.y; set => s.y = value; }
            public MinMaxCurve z { get => s.z; set => s.z = value; }
        }

        public struct TextureSheetAnimationModule
        {
            internal Settings s;
            public int spriteCount => s.sprites.Count;
            public void SetSprite(int index, Sprite sprite) { while (s.sprites.Count <= index) s.sprites.Add(null); s.sprites[index] = sprite; }
        }

        public struct CustomDataModule
        {
            internal Settings s;
            public bool enabled { get => s.customDataEnabled; set => s.customDataEnabled = value; }
            public void SetVectorComponentCount(ParticleSystemCustomData stream, int count) => s.customCount[stream] = count;
            public void SetVector(ParticleSystemCustomData stream, int component, MinMaxCurve curve) => s.custom[(stream, component)] = curve;
        }

        Settings _settings;
        Run _run;
        int _settingsOwner, _runOwner;
        Settings _s => ModuleLoop.Own(this, ref _settings, ref _settingsOwner, s => s.Copy());
        Run R => ModuleLoop.Own(this, ref _run, ref _runOwner);

        public MainModule main => new() { s = _s };
        public EmissionModule emission => new() { s = _s };
        public ShapeModule shape => new() { s = _s };
        public VelocityOverLifetimeModule velocityOverLifetime => new() { s = _s };
        public TextureSheetAnimationModule textureSheetAnimation => new() { s = _s };
        public CustomDataModule customData => new() { s = _s };

        public bool playOnAwake { get => _s.playOnAwake; set => _s.playOnAwake = value; }
        public bool isPlaying => R.Playing && !R.Paused;
        public bool isEmitting => R.Emitting && !R.Paused;
        public bool isPaused => R.Paused;
        public bool isStopped => !R.Playing && !R.Paused;
        /// <summary>
        /// Always 0 in this stub, since no particle is ever made; the engine counts the particles
        /// alive in the system.
        /// </summary>
        public int particleCount => 0;

        List<ParticleSystem> Systems(bool withChildren)
        {
            var list = new List<ParticleSystem> { this };
            if (withChildren)
                foreach (var ps in GetComponentsInChildren<ParticleSystem>())
                    if (ps != this) list.Add(ps);
            return list;
        }

        public void Play() => Play(true);
        public void Play(bool withChildren) { foreach (var ps in Systems(withChildren)) ps.Begin(); }

        // Resumes a paused system, or starts one that is not emitting from the beginning.
        void Begin()
        {
            if (R.Paused) R.Paused = false;
            else if (R.Playing && R.Emitting) return;
            else { R.Playing = true; R.Emitting = true; R.Time = 0; }
            if (!R.Stepping) { R.Stepping = true; ModuleLoop.Every(Step); }
        }

        public void Stop() => Stop(true);
        public void Stop(bool withChildren, ParticleSystemStopBehavior stopBehavior = ParticleSystemStopBehavior.StopEmitting)
        {
            foreach (var ps in Systems(withChildren))
            {
                if (!ps.R.Playing) continue;
                ps.R.Paused = false;
                ps.R.Emitting = false;
                ps.R.AliveUntil = stopBehavior == ParticleSystemStopBehavior.StopEmittingAndClear ? ps.R.Time : ps.R.Time + ps._s.startLifetime.constantMax;
                if (stopBehavior == ParticleSystemStopBehavior.StopEmittingAndClear) ps.Finish();
            }
        }

        public void Pause() => Pause(true);
        public void Pause(bool withChildren) { foreach (var ps in Systems(withChildren)) if (ps.R.Playing) ps.R.Paused = true; }

        public void Clear() => Clear(true);
        /// <summary>
        /// Does nothing in this stub, as there are no particles to remove; in the engine Clear
        /// removes every particle of the system, and of its children when withChildren is true.
        /// </summary>
        public void Clear(bool withChildren) { }

        public bool IsAlive() => IsAlive(true);
        public bool IsAlive(bool withChildren) => Systems(withChildren).Exists(ps => ps.R.Playing);

        /// <summary>
        /// Fills nothing and returns 0, unlike the engine, which copies the live particles into the
        /// array and returns how many it copied.
        /// </summary>
        public int GetParticles(Particle[] particles) => 0;
        /// <summary>
        /// Ignored in this stub; the engine replaces the system's particles with the first size
        /// entries of the array.
        /// </summary>
        public void SetParticles(Particle[] particles, int size) { }

        // Advances the system one frame; false once it is no longer playing.
        bool Step(float deltaTime)
        {
            if (this == null || !R.Playing) return R.Stepping = false;
            if (R.Paused) return true;
            R.Time += _s.useUnscaledTime ? Time.unscaledDeltaTime : deltaTime;
            if (R.Emitting && !_s.loop && R.Time >= _s.duration)
            {
                R.Emitting = false;
                R.AliveUntil = _s.duration + _s.startLifetime.constantMax;
            }
            if (!R.Emitting && R.Time >= R.AliveUntil) Finish();
            return R.Stepping = R.Playing;
        }

        void Finish()
        {
            R.Playing = false; R.Emitting = false; R.Paused = false;
            switch (_s.stopAction)
            {
                case ParticleSystemStopAction.Callback: gameObject.SendMessage("OnParticleSystemStopped", SendMessageOptions.DontRequireReceiver); break;
                case ParticleSystemStopAction.Disable: gameObject.SetActive(false); break;
                case ParticleSystemStopAction.Destroy: Destroy(gameObject); break;
            }
        }
    }
}
