// Stand-in for UnityEngine's renderers (Renderer, SpriteRenderer, LineRenderer, TrailRenderer, MeshRenderer, MeshFilter) and MaterialPropertyBlock: they hold what is set and draw nothing.
using System;
using System.Collections.Generic;

namespace UnityEngine
{

    /// <summary>
    /// Renderers hold materials, sorting and line points. Reading material or materials clones the
    /// shared materials once, until shared ones are set again. Property blocks are stored as
    /// copies, and a MaterialPropertyBlock keeps values by property ID.
    /// </summary>
    public sealed class MaterialPropertyBlock
    {
        readonly Dictionary<int, object> _values = new();

        public void Clear() => _values.Clear();
        internal void CopyFrom(MaterialPropertyBlock other) { _values.Clear(); foreach (var kv in other._values) _values[kv.Key] = kv.Value; }

        T Get<T>(int id) => _values.TryGetValue(id, out var v) && v is T t ? t : default;

        public void SetFloat(string name, float value) => SetFloat(Shader.PropertyToID(name), value);
        public void SetFloat(int nameID, float value) => _values[nameID] = value;
        public float GetFloat(string name) => GetFloat(Shader.PropertyToID(name));
        public float GetFloat(int nameID) => Get<float>(nameID);
        public void SetInt(string name, int value) => SetInt(Shader.PropertyToID(name), value);
        public void SetInt(int nameID, int value) => _values[nameID] = (float)value;
        public int GetInt(int nameID) => (int)Get<float>(nameID);
        public void SetColor(string name, Color value) => SetColor(Shader.PropertyToID(name), value);
        public void SetColor(int nameID, Color value) => _values[nameID] = value;
        public Color GetColor(string name) => GetColor(Shader.PropertyToID(name));
        public Color GetColor(int nameID) => Get<Color>(nameID);
        public void SetVector(string name, Vector4 value) => SetVector(Shader.PropertyToID(name), value);
        public void SetVector(int nameID, Vector4 value) => _values[nameID] = value;
        public void SetTexture(string name, Texture value) => SetTexture(Shader.PropertyToID(name), value);
        public void SetTexture(int nameID, Texture value) => _values[nameID] = value;
        public Texture GetTexture(int nameID) => Get<Texture>(nameID);
    }

    public class Renderer : Component
    {
        [SerializeField] Material[] _materials = Array.Empty<Material>(); // carried by Instantiate, as a prefab's renderer keeps its materials
        bool _instanced;
        MaterialPropertyBlock _block;

        public bool enabled { get; set; } = true;
        /// <summary>
        /// Unlike Unity, where isVisible means some camera sees the renderer, this only checks
        /// enabled and activeInHierarchy.
        /// </summary>
        public bool isVisible => enabled && gameObject.activeInHierarchy;
        public int sortingOrder { get; set; }
        public int sortingLayerID { get; set; }
        public string sortingLayerName { get; set; } = "Default";
        /// <summary>
        /// Unity's bounds enclose the drawn geometry; here they are always a zero-size box at the
        /// transform's position.
        /// </summary>
        public Bounds bounds => new Bounds(transform.position, Vector3.zero);

        public Material sharedMaterial
        {
            get => _materials.Length > 0 ? _materials[0] : null;
            set { _materials = new[] { value }; _instanced = false; }
        }

        public Material[] sharedMaterials
        {
            get => (Material[])_materials.Clone();
            set { _materials = value ?? Array.Empty<Material>(); _instanced = false; }
        }

        // As in the engine, reading material gives this renderer its own copies of the shared materials.
        public Material material
        {
            get { Instance(); return sharedMaterial; }
            set => sharedMaterial = value;
        }

        public Material[] materials
        {
            get { Instance(); return (Material[])_materials.Clone(); }
            set => sharedMaterials = value;
        }

        internal override void AfterClone()
        {
            base.AfterClone();
            _materials = (Material[])_materials.Clone();
        }

        void Instance()
        {
            if (_instanced) return;
            _instanced = true;
            _materials = (Material[])_materials.Clone();
            for (int i = 0; i < _materials.Length; i++)
                if (_materials[i] != null) _materials[i] = new Material(_materials[i]);
        }

        public void GetPropertyBlock(MaterialPropertyBlock properties) { if (_block != null) properties.CopyFrom(_block); else properties.Clear(); }
        public void SetPropertyBlock(MaterialPropertyBlock properties)
        {
            if (properties == null) { _block = null; return; }
            _block = new MaterialPropertyBlock();
            _block.CopyFrom(properties);
        }
    }

    public class SpriteRenderer : Renderer
    {
        public Sprite sprite { get; set; }
        public Color color { get; set; } = Color.white;
        public bool flipX { get; set; }
        public Vector2 size { get; set; }
    }

    public class MeshRenderer : Renderer { }

    public sealed class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }
        public Mesh mesh { get => sharedMesh; set => sharedMesh = value; }
    }

    public class LineRenderer : Renderer
    {
        Vector3[] _positions = Array.Empty<Vector3>();

        public int positionCount { get => _positions.Length; set => Array.Resize(ref _positions, Math.Max(0, value)); }
        public float startWidth { get; set; } = 1f;
        public float endWidth { get; set; } = 1f;
        public float widthMultiplier { get; set; } = 1f;
        public AnimationCurve widthCurve { get; set; }
        public Color startColor { get; set; } = Color.white;
        public Color endColor { get; set; } = Color.white;
        public Gradient colorGradient { get; set; } = new Gradient();
        public bool useWorldSpace { get; set; } = true;
        public bool loop { get; set; }
        public int numCapVertices { get; set; }
        public Vector2 textureScale { get; set; } = Vector2.one;

        internal override void AfterClone()
        {
            base.AfterClone();
            _positions = (Vector3[])_positions.Clone();
        }

        public void SetPosition(int index, Vector3 position) => _positions[index] = position;
        public Vector3 GetPosition(int index) => _positions[index];

        public void SetPositions(Vector3[] positions)
        {
            int n = Math.Min(positions.Length, _positions.Length);
            Array.Copy(positions, _positions, n);
        }

        public int GetPositions(Vector3[] positions)
        {
            int n = Math.Min(positions.Length, _positions.Length);
            Array.Copy(_positions, positions, n);
            return n;
        }
    }

    public class TrailRenderer : Renderer
    {
        public float time { get; set; } = 5f;
        public bool emitting { get; set; } = true;
        public float startWidth { get; set; } = 1f;
        public float endWidth { get; set; } = 1f;
        public float widthMultiplier { get; set; } = 1f;
        public AnimationCurve widthCurve { get; set; }
        public Color startColor { get; set; } = Color.white;
        public Color endColor { get; set; } = Color.white;
        public Gradient colorGradient { get; set; } = new Gradient();
        /// <summary>
        /// Unlike Unity, no trail points are recorded, so the count stays zero and Clear has
        /// nothing to remove.
        /// </summary>
        public int positionCount => 0;
        public void Clear() { }
    }
}
