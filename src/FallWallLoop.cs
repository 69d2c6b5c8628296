/*
 * Scrolls a set of wall sprites by advancing a per-wall _Offset shader value each frame and
 * writing it through a MaterialPropertyBlock, so every wall can keep one shared material. Awake
 * resets the offsets and assigns the material, Update accumulates the offsets, and OnDisable
 * removes the per-renderer overrides.
 */
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

/// <summary>
/// Unity 6.3.x pc-only
/// URP Material 드로우콜 최적 코드.
/// </summary>
public class FallWallLoop : MonoBehaviour
{
    [System.Serializable]
    private struct WallData
    {
        public SpriteRenderer SpriteRenderer;
        public float SpeedRatio; 
        public float CurrentOffset;
    }

    [SerializeField] private List<WallData> _fallingWalls;
    [SerializeField] private float _fallSpeed = 2.0f;

    [SerializeField] private Material _originalMaterial;


    public static readonly int OffsetHash = Shader.PropertyToID("_Offset");
    private MaterialPropertyBlock _mpb;
    

    private void Awake()
    {
        _mpb = new MaterialPropertyBlock();
        for (int index = 0; index < _fallingWalls.Count; index++)
        {
            // WallData is a struct, so this is a copy; it must be stored back into the list at the
            // end of the loop or the reset is lost.
            WallData data = _fallingWalls[index];
            data.CurrentOffset = 0f;

            SpriteRenderer renderer = data.SpriteRenderer;
            if (renderer != null)
            {
                if (_originalMaterial != null)
                {
                    // One shared material for all walls keeps the per-wall differences in property
                    // blocks only.
                    renderer.sharedMaterial = _originalMaterial;
                }

                ApplyOffsetViaMPB(data);
            }

            _fallingWalls[index] = data;
        }
    }

    private void Update()
    {
        if (!ShouldExecuteInEditor()) return;

        int count = _fallingWalls.Count;
        for (int index = 0; index < count; index++)
        {
            WallData wall = _fallingWalls[index];

            // Each wall gains SpeedRatio * _fallSpeed per second: ratio 0.5 with speed 2 adds 1
            // per second, about 0.0167 per frame at 60 fps. The value is not wrapped here.
            wall.CurrentOffset += wall.SpeedRatio * _fallSpeed * Time.deltaTime;

            ApplyOffsetViaMPB(wall);
                
            // Writes the updated struct copy back so the offset carries into the next frame.
            _fallingWalls[index] = wall;
        }
    }

    private void OnDisable()
    {
        if (_mpb == null) return;

        for (int index = 0; index < _fallingWalls.Count; index++)
        {
            SpriteRenderer renderer = _fallingWalls[index].SpriteRenderer;
            if (renderer == null) continue;
                
            // Setting an emptied block removes this renderer's _Offset override, so it falls back
            // to the material's own value.
            _mpb.Clear();
            renderer.SetPropertyBlock(_mpb);
        }
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private bool ShouldExecuteInEditor()
    {
        return true;
    }

    private void ApplyOffsetViaMPB(in WallData wallData)
    {
        SpriteRenderer wallRenderer = wallData.SpriteRenderer;
        if (wallRenderer == null) return;

        if (_mpb == null) _mpb = new MaterialPropertyBlock();
        _mpb.Clear();

        // Reading the renderer's current block first keeps any other overrides it already has
        // before _Offset is written.
        wallRenderer.GetPropertyBlock(_mpb);
        
        _mpb.SetFloat(OffsetHash, wallData.CurrentOffset);
        
        wallRenderer.SetPropertyBlock(_mpb);
    }
}
