// Stand-in for UnityEngine.AnimationCurve (Hermite evaluation over its keys) and Gradient (colour and alpha keys).
using System;
using System.Linq;

namespace UnityEngine
{
    public enum WrapMode { Once = 1, Loop = 2, PingPong = 4, Default = 0, ClampForever = 8, Clamp = 1 }
    public enum GradientMode { Blend, Fixed, PerceptualBlend }

    [Serializable]
    public struct Keyframe
    {
        public float time, value, inTangent, outTangent, inWeight, outWeight;
        public Keyframe(float time, float value) : this(time, value, 0, 0) { }
        public Keyframe(float time, float value, float inTangent, float outTangent)
        {
            this.time = time; this.value = value; this.inTangent = inTangent; this.outTangent = outTangent;
            inWeight = outWeight = 1f / 3f;
        }
    }

    [Serializable]
    public class AnimationCurve
    {
        [SerializeField] Keyframe[] m_Keys;
        public AnimationCurve() : this(Array.Empty<Keyframe>()) { }
        public AnimationCurve(params Keyframe[] keys) => this.keys = keys;

        public Keyframe[] keys { get => (Keyframe[])m_Keys.Clone(); set => m_Keys = value.OrderBy(k => k.time).ToArray(); }
        public int length => m_Keys.Length;
        public Keyframe this[int index] => m_Keys[index];
        public WrapMode preWrapMode { get; set; } = WrapMode.ClampForever;
        public WrapMode postWrapMode { get; set; } = WrapMode.ClampForever;

        public int AddKey(float time, float value) => AddKey(new Keyframe(time, value));
        public int AddKey(Keyframe key)
        {
            if (m_Keys.Any(k => k.time == key.time)) return -1;
            keys = m_Keys.Append(key).ToArray();
            return Array.FindIndex(m_Keys, k => k.time == key.time);
        }
        public int MoveKey(int index, Keyframe key) { var k = keys; k[index] = key; keys = k; return Array.FindIndex(m_Keys, x => x.time == key.time); }
        public void RemoveKey(int index) => m_Keys = m_Keys.Where((_, i) => i != index).ToArray();
        public void ClearKeys() => m_Keys = Array.Empty<Keyframe>();

        public float Evaluate(float time)
        {
            var k = m_Keys;
            if (k.Length == 0) return 0f;
            if (k.Length == 1) return k[0].value;
            float start = k[0].time, end = k[^1].time, len = end - start;
            if (len > 0)
            {
                if (time < start && preWrapMode is WrapMode.Loop) time = start + Mathf.Repeat(time - start, len);
                else if (time < start && preWrapMode is WrapMode.PingPong) time = start + Mathf.PingPong(time - start, len);
                if (time > end && postWrapMode is WrapMode.Loop) time = start + Mathf.Repeat(time - start, len);
                else if (time > end && postWrapMode is WrapMode.PingPong) time = start + Mathf.PingPong(time - start, len);
            }
            if (time <= start) return k[0].value;
            if (time >= end) return k[^1].value;
            int i = 0;
            while (time > k[i + 1].time) i++;
            Keyframe a = k[i], b = k[i + 1];
            float dt = b.time - a.time;
            if (dt <= 0) return b.value;
            if (float.IsInfinity(a.outTangent) || float.IsInfinity(b.inTangent)) return a.value;
            // Key weights are never read, so every segment is a plain cubic Hermite; Unity, unlike
            // this stub, also has a weightedMode that lets the weights reshape a segment.
            float t = (time - a.time) / dt, t2 = t * t, t3 = t2 * t;
            float m0 = a.outTangent * dt, m1 = b.inTangent * dt;
            return (2 * t3 - 3 * t2 + 1) * a.value + (t3 - 2 * t2 + t) * m0 + (-2 * t3 + 3 * t2) * b.value + (t3 - t2) * m1;
        }

        public static AnimationCurve Linear(float timeStart, float valueStart, float timeEnd, float valueEnd)
        {
            if (timeStart == timeEnd) return new AnimationCurve(new Keyframe(timeStart, valueStart));
            float s = (valueEnd - valueStart) / (timeEnd - timeStart);
            return new AnimationCurve(new Keyframe(timeStart, valueStart, 0, s), new Keyframe(timeEnd, valueEnd, s, 0));
        }
        public static AnimationCurve EaseInOut(float timeStart, float valueStart, float timeEnd, float valueEnd) =>
            timeStart == timeEnd ? new AnimationCurve(new Keyframe(timeStart, valueStart)) : new AnimationCurve(new Keyframe(timeStart, valueStart), new Keyframe(timeEnd, valueEnd));
        public static AnimationCurve Constant(float timeStart, float timeEnd, float value) => Linear(timeStart, value, timeEnd, value);
    }

    [Serializable]
    public struct GradientColorKey
    {
        public Color color;
        public float time;
        public GradientColorKey(Color col, float time) { color = col; this.time = time; }
    }

    [Serializable]
    public struct GradientAlphaKey
    {
        public float alpha, time;
        public GradientAlphaKey(float alpha, float time) { this.alpha = alpha; this.time = time; }
    }

    [Serializable]
    public class Gradient
    {
        [SerializeField] GradientColorKey[] m_ColorKeys = { new(Color.white, 0), new(Color.white, 1) };
        [SerializeField] GradientAlphaKey[] m_AlphaKeys = { new(1, 0), new(1, 1) };
        public GradientMode mode { get; set; }
        public GradientColorKey[] colorKeys { get => (GradientColorKey[])m_ColorKeys.Clone(); set => m_ColorKeys = value.OrderBy(k => k.time).ToArray(); }
        public GradientAlphaKey[] alphaKeys { get => (GradientAlphaKey[])m_AlphaKeys.Clone(); set => m_AlphaKeys = value.OrderBy(k => k.time).ToArray(); }
        public void SetKeys(GradientColorKey[] colorKeys, GradientAlphaKey[] alphaKeys) { this.colorKeys = colorKeys; this.alphaKeys = alphaKeys; }

        public Color Evaluate(float time)
        {
            var c = Sample(m_ColorKeys, k => k.time, k => (Vector4)k.color, time, Color.white);
            var a = Sample(m_AlphaKeys, k => k.time, k => new Vector4(k.alpha, 0, 0, 0), time, Vector4.one);
            return new Color(c.x, c.y, c.z, a.x);
        }

        Vector4 Sample<T>(T[] keys, Func<T, float> timeOf, Func<T, Vector4> valueOf, float time, Vector4 fallback)
        {
            if (keys.Length == 0) return fallback;
            if (time <= timeOf(keys[0])) return valueOf(keys[0]);
            for (int i = 1; i < keys.Length; i++)
            {
                float t1 = timeOf(keys[i]);
                if (time > t1) continue;
                if (mode == GradientMode.Fixed) return valueOf(keys[i]);
                float t0 = timeOf(keys[i - 1]);
                // PerceptualBlend falls through to this plain RGBA lerp, unlike Unity, which
                // blends such keys in a perceptual colour space.
                return Vector4.Lerp(valueOf(keys[i - 1]), valueOf(keys[i]), t1 > t0 ? (time - t0) / (t1 - t0) : 1f);
            }
            return valueOf(keys[^1]);
        }
    }
}
