/*
 * Swaps a monster's renderers to a dissolve shader and can put their earlier materials back. The
 * constructor snapshots a copy of each highlight renderer's material, Dissolve builds one dissolve
 * material per snapshotted renderer, Reset reassigns the snapshots, and Dispose destroys both
 * sets. Only entities flagged Monster get snapshots, so for any other entity Dissolve and Reset
 * change nothing.
 */
using System.Collections.Generic;
using System;
using UnityEngine;
using ZLinq;

public class EntityDissolve
{
    private static readonly int MainTex = Shader.PropertyToID("_MainTex");
    private static readonly int Color = Shader.PropertyToID("_Color");
    private static readonly int Opacity = Shader.PropertyToID("_Opacity");

    private static readonly int IsStunned = Shader.PropertyToID("_IsStunned");
    private static readonly int MaskTex = Shader.PropertyToID("_MaskTex");
    private static readonly int IsNotPlayerFade = Shader.PropertyToID("_IsNotPlayerFade");
    private static readonly int OverrideColor = Shader.PropertyToID("_OverrideColor");

    private LivingEntity _parent;

    private readonly List<Material> _dissolveMats = new();
    private Shader _dissolveShader;
    private Dictionary<Renderer, Material> _highlightRenderers = new();

    public EntityDissolve(LivingEntity parent)
    {
        if (parent.EntityType.HasAnyFlag(EntityType.Monster))
        {
            foreach (var renderer in parent.EntityHighLight.Renderers?.ToList())
            {
                if (renderer == null)
                    continue;

                // A copy rather than the shared asset, so later edits to the shared material leave
                // the snapshot as it was.
                Material originalMaterial = new Material(renderer.sharedMaterial);

                _highlightRenderers.Add(renderer, originalMaterial);
            }
        }

        _parent = parent;
    }

    public void Reset()
    {
        if (_parent.EntityType.HasAnyFlag(EntityType.Monster))
        {
            var renderers = _parent.EntityHighLight.Renderers?.ToList();

            foreach (var renderer in renderers)
            {
                if (renderer == null)
                    continue;

                if (_highlightRenderers.TryGetValue(renderer, out var mat))
                {
                    // Assigns the stored copy itself, so the same object is reused across resets
                    // and lives until Dispose.
                    renderer.material = mat;
                }
            }
        }
    }

    public void Dissolve()
    {
        // The shader is looked up by name; if it is not found, every renderer keeps its current
        // material.
        _dissolveShader = Shader.Find("Shader Graphs/Entity_Dissolve");
        if (_dissolveShader == null)
        {
            return;
        }

        // Each renderer gets its own material, so it keeps its own texture and colors.
        foreach (var renderer in _highlightRenderers.ToList())
        {
            // sharedMaterial is whatever the renderer currently shows, and its texture, color,
            // opacity, stun, mask, fade and override values carry over to the dissolve material.
            var targetMat = renderer.Key.sharedMaterial;

            var dissolveMat = new Material(_dissolveShader);
            // Kept so Dispose can destroy it; each Dissolve call adds another full set.
            _dissolveMats.Add(dissolveMat);
            dissolveMat.shader = _dissolveShader;
            
            // Material Set Option
            dissolveMat.SetTexture(MainTex, targetMat.GetTexture(MainTex));
            dissolveMat.SetColor(Color, targetMat.GetColor(Color));
            dissolveMat.SetFloat(Opacity, targetMat.GetFloat(Opacity));

            dissolveMat.SetFloat(IsStunned, targetMat.GetFloat(IsStunned));
            dissolveMat.SetTexture(MaskTex, targetMat.GetTexture(MaskTex));
            dissolveMat.SetFloat(IsNotPlayerFade, targetMat.GetFloat(IsNotPlayerFade));
            dissolveMat.SetColor(OverrideColor, targetMat.GetColor(OverrideColor));

            renderer.Key.material = dissolveMat;
        }
    }

    /// <summary>
    /// Destroys the dissolve materials and the saved copies; Reset will restore nothing after this.
    /// </summary>
    public void Dispose()
    {
        foreach (var mat in _dissolveMats)
        {
            if (mat)
                UnityEngine.Object.Destroy(mat);
        }
        _dissolveMats.Clear();

        if (_highlightRenderers is not null)
        {
            foreach (var pair in _highlightRenderers.ToList())
            {
                if (pair.Value)
                    UnityEngine.Object.Destroy(pair.Value);
            }

            _highlightRenderers.Clear();
        }
    }
}
