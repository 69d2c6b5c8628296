/*
 * Gives the target mesh filter its own mesh copy and raises that mesh's bounds by yOffset. On
 * every change of yOffset it also writes the value to the material's _YOffset property. The copy
 * is destroyed with the component.
 */
using System;
using R3;
using UnityEngine;

public class YOffsetFixer : MonoBehaviour
{
    [SerializeField] public SerializableReactiveProperty<float> yOffset = new(0.7f);
    [SerializeField] private MeshFilter targetMeshFilter;
    [SerializeField] private MeshRenderer meshRenderer;
    private Mesh _mesh;

    /// <summary>
    /// Looked up once and shared by all instances, so SetFloat avoids a string lookup on each call.
    /// </summary>
    private static readonly int YOffset = Shader.PropertyToID("_YOffset");

    private void Awake()
    {
        // Reading .mesh makes a per-renderer copy; the filter then gets a new Instantiate clone,
        // which _mesh keeps.
        _mesh = targetMeshFilter.mesh;
        targetMeshFilter.mesh = _mesh = Instantiate(_mesh);
        // Only the bounds center moves; the vertices stay where they are.
        _mesh.bounds = new Bounds(_mesh.bounds.center + Vector3.up * yOffset.CurrentValue, _mesh.bounds.size);
        yOffset.Subscribe(OnYOffsetChanged);
    }

    private void OnYOffsetChanged(float newValue)
    {
        // The shift adds to the current center rather than to the original one. For example, after
        // 0.7, a change to 1.0 leaves the center 1.7 above where it started.
        _mesh.bounds = new Bounds(_mesh.bounds.center + Vector3.up * newValue, _mesh.bounds.size);
        // Renderer.material returns a per-renderer material instance, so other renderers that
        // share the material are unaffected.
        meshRenderer.material.SetFloat(YOffset, newValue);
    }

    private void OnDestroy()
    {
        if (targetMeshFilter != null)
        {
            // Destroys whatever mesh the filter holds now, which is the clone made in Awake unless
            // another mesh was assigned since.
            Destroy(targetMeshFilter.mesh);
        }
    }
}
