using System.Collections.Generic;
using System.Threading;
using Cysharp.Threading.Tasks;
using UnityEngine;

/// <summary>
/// The white flash an entity shows when hit: each hit sets its renderers' override colour to
/// white and fades it out over FadeTime. StopFade and Reset clear it at once.
/// </summary>
public class EntityHighLight
{
    private const float FadeTime = 0.15f;
    private static readonly int OverrideColor = Shader.PropertyToID("_OverrideColor");

    private readonly MaterialPropertyBlock _block = new();
    private CancellationTokenSource _fadeCts;

    public List<Renderer> Renderers { get; } = new();

    public EntityHighLight(Entity parent)
    {
        Renderers.AddRange(parent.GetComponentsInChildren<SpriteRenderer>(true));
    }

    public void Hit(AttackEvent attackEvent)
    {
        StopFade();
        _fadeCts = new CancellationTokenSource();
        FadeAsync(_fadeCts.Token).Forget();
    }

    private async UniTaskVoid FadeAsync(CancellationToken token)
    {
        for (var time = 0f; time < FadeTime; time += Time.deltaTime)
        {
            SetOverride(new Color(1f, 1f, 1f, 1f - time / FadeTime));
            if (await UniTask.Yield(token).SuppressCancellationThrow()) return;
        }

        SetOverride(Color.clear);
    }

    public void StopFade()
    {
        _fadeCts?.Cancel();
        _fadeCts = null;
        SetOverride(Color.clear);
    }

    public void Reset() => StopFade();

    private void SetOverride(Color color)
    {
        foreach (var renderer in Renderers)
        {
            if (!renderer) continue;
            renderer.GetPropertyBlock(_block);
            _block.SetColor(OverrideColor, color);
            renderer.SetPropertyBlock(_block);
        }
    }
}
