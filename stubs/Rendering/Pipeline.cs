// Stand-in for UnityEngine.Rendering and UnityEngine.Rendering.Universal (SortingGroup, Volume and its overrides, Light2D) and UnityEngine.VFX.VisualEffect: settings held, nothing drawn.
using System;
using System.Collections.Generic;

namespace UnityEngine.Rendering
{
    /// <summary>
    /// Holds sorting, volume, light and VFX settings and draws nothing. ClampedFloatParameter
    /// clamps on set. A profile creates overrides on request, and a VisualEffect keeps set values
    /// by property ID.
    /// </summary>
    public sealed class SortingGroup : Behaviour
    {
        public int sortingOrder { get; set; }
        public int sortingLayerID { get; set; }
        public string sortingLayerName { get; set; } = "Default";
        public bool sortAtRoot { get; set; }
    }

    public abstract class VolumeParameter<T>
    {
        protected T m_Value;
        public virtual T value { get => m_Value; set => m_Value = value; }
        protected VolumeParameter(T value) { m_Value = value; }
    }

    public class FloatParameter : VolumeParameter<float>
    {
        public FloatParameter(float value) : base(value) { }
    }

    public class ClampedFloatParameter : FloatParameter
    {
        public float min, max;
        public ClampedFloatParameter(float value, float min, float max) : base(value) { this.min = min; this.max = max; }
        public override float value { get => m_Value; set => m_Value = Mathf.Clamp(value, min, max); }
    }

    public class ColorParameter : VolumeParameter<Color>
    {
        public ColorParameter(Color value) : base(value) { }
    }

    public abstract class VolumeComponent : ScriptableObject
    {
        public bool active { get; set; } = true;
    }

    // With no profile asset, an override asked for is added blank on first use.
    public sealed class VolumeProfile : ScriptableObject
    {
        public List<VolumeComponent> components { get; } = new();

        /// <summary>
        /// Unlike Unity, where TryGet returns false when the profile lacks the override, this adds
        /// a new one and always returns true.
        /// </summary>
        public bool TryGet<T>(out T component) where T : VolumeComponent
        {
            component = components.Find(c => c is T) as T;
            if (component == null) components.Add(component = CreateInstance<T>());
            return true;
        }
    }

    public class Volume : Behaviour
    {
        VolumeProfile _profile;

        public VolumeProfile profile
        {
            get => _profile ??= ScriptableObject.CreateInstance<VolumeProfile>();
            set => _profile = value;
        }
    }
}

namespace UnityEngine.Rendering.Universal
{
    public sealed class ColorAdjustments : VolumeComponent
    {
        public FloatParameter postExposure = new(0f);
        public ClampedFloatParameter contrast = new(0f, -100f, 100f);
        public ColorParameter colorFilter = new(Color.white);
        public ClampedFloatParameter hueShift = new(0f, -180f, 180f);
        public ClampedFloatParameter saturation = new(0f, -100f, 100f);
    }

    public sealed class Vignette : VolumeComponent
    {
        public ColorParameter color = new(Color.black);
        public ClampedFloatParameter intensity = new(0f, 0f, 1f);
    }

    public sealed class LensDistortion : VolumeComponent
    {
        public ClampedFloatParameter intensity = new(0f, -1f, 1f);
    }

    public sealed class ChromaticAberration : VolumeComponent
    {
        public ClampedFloatParameter intensity = new(0f, 0f, 1f);
    }

    public sealed class Light2D : Behaviour
    {
        public Color color { get; set; } = Color.white;
        public float intensity { get; set; } = 1f;
        public float pointLightInnerRadius { get; set; }
        public float pointLightOuterRadius { get; set; } = 1f;
    }
}

namespace UnityEngine.VFX
{
    // Exposed properties are those set; no particles are simulated.
    public class VisualEffect : Behaviour
    {
        Dictionary<int, object> _set;
        int _setOwner;
        Dictionary<int, object> _values => ModuleLoop.Own(this, ref _set, ref _setOwner, d => new Dictionary<int, object>(d));

        public bool pause { get; set; }
        public int aliveParticleCount => 0;
        public bool HasAnySystemAwake() => false;
        public void Play() { }
        public void Stop() { }
        public void Reinit() { }

        static int Id(string name) => Shader.PropertyToID(name);
        bool Has<T>(int id) => _values.TryGetValue(id, out var v) && v is T;
        T Get<T>(int id) => _values.TryGetValue(id, out var v) && v is T t ? t : default;

        /// <summary>
        /// Has reports true only after a value of that type has been set, whereas Unity reports
        /// whether the effect's asset exposes the property.
        /// </summary>
        public bool HasFloat(string name) => Has<float>(Id(name));
        public bool HasInt(string name) => Has<int>(Id(name));
        public bool HasInt(int nameID) => Has<int>(nameID);
        public bool HasBool(string name) => Has<bool>(Id(name));
        public bool HasVector3(string name) => Has<Vector3>(Id(name));
        public bool HasVector4(string name) => Has<Vector4>(Id(name));
        public float GetFloat(string name) => Get<float>(Id(name));
        public int GetInt(string name) => Get<int>(Id(name));
        public bool GetBool(string name) => Get<bool>(Id(name));
        public Vector4 GetVector4(string name) => Get<Vector4>(Id(name));
        public void SetFloat(string name, float f) => _values[Id(name)] = f;
        public void SetFloat(int nameID, float f) => _values[nameID] = f;
        public void SetInt(string name, int i) => _values[Id(name)] = i;
        public void SetInt(int nameID, int i) => _values[nameID] = i;
        public void SetBool(string name, bool b) => _values[Id(name)] = b;
        public void SetVector3(string name, Vector3 v) => _values[Id(name)] = v;
        public void SetVector3(int nameID, Vector3 v) => _values[nameID] = v;
        public void SetVector4(string name, Vector4 v) => _values[Id(name)] = v;
        public void SetVector4(int nameID, Vector4 v) => _values[nameID] = v;
    }
}
