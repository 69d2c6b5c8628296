/*
 * Plays a shockwave effect by animating the _Progress and _Size properties of this object's
 * SpriteRenderer material. Any client may call a CmdShockwave overload, since no authority is
 * required. The server then relays it through a ClientRpc, which on every client moves and scales
 * this object, sets the size and starts an async loop. LocalShockwave runs the same setup on the
 * calling client alone. The loop advances progress over the duration, optionally keeps tracking a
 * target transform, and sets progress to -0.1 when it ends. Every call uses the one material, so
 * an effect started while another runs writes the same properties.
 */
using UnityEngine;
using Cysharp.Threading.Tasks;
using Mirror;

[SingletonLifeTime(LifeTime.Scene)]
public class ShockwaveManager : NetworkSingleton<ShockwaveManager>
{
    private Material _material;

    private static readonly int ProgressHash = Shader.PropertyToID("_Progress");
    private static readonly int SizeHash = Shader.PropertyToID("_Size");

    private void Start()
    {
        // Renderer.material gives this renderer its own material instance, so property changes
        // stay on this sprite.
        _material = GetComponent<SpriteRenderer>().material;
    }

    [Command(requiresAuthority = false)]
    public void CmdShockwave(Vector3 position, float size, float duration)
    {
        // The RPC always uses a 20 by 20 scale; the shorter overloads also default size to 0.02
        // and, without a duration, run for 3 seconds.
        RpcShockwave(position, size, duration, new Vector2(20, 20));
    }

    [Command(requiresAuthority = false)]
    public void CmdShockwave(Vector3 position, float duration)
    {
        RpcShockwave(position, 0.02f, duration, new Vector2(20, 20));
    }

    [Command(requiresAuthority = false)]
    public void CmdShockwave(Vector3 position)
    {
        RpcShockwave(position, 0.02f, 3f, new Vector2(20, 20));
    }

    [ClientRpc]
    private void RpcShockwave(Vector3 position, float size, float duration, Vector2 scale)
    {
        transform.position = position;
        transform.localScale = scale;
        _material.SetFloat(SizeHash, size);

        Shockwave(duration).Forget();
    }

    [ClientRpc]
    public void RpcShockwave(Transform followTarget, float size, float duration, Vector2 scale, bool isFollowTarget)
    {
        transform.position = followTarget.position;
        transform.localScale = scale;
        _material.SetFloat(SizeHash, size);
        if (isFollowTarget)
            Shockwave(duration, followTarget).Forget();
        else
            Shockwave(duration).Forget();
    }

    public void LocalShockwave(Vector3 position, float size, float duration, Vector2 scale)
    {
        transform.position = position;
        transform.localScale = scale;
        _material.SetFloat(SizeHash, size);
        Shockwave(duration).Forget();
    }

    private async UniTask Shockwave(float duration)
    {
        float elapsed = 0f;
        // A duration of zero or less skips the loop and jumps straight to the final reset.
        while (elapsed < duration)
        {
            // Elapsed grows by frame delta multiplied by TimeManager's InverseTimeScale factor.
            elapsed += Time.deltaTime * TimeManager.Instance.InverseTimeScale;
            float progress = elapsed / duration;
            float min = -0.1f;
            float max = 1f;
            // Before Normalize with bounds -0.1 and 1, progress is elapsed over duration; for
            // example 1.5 seconds into a 3 second wave gives 0.5.
            progress.Normalize(ref min, ref max);
            _material.SetFloat(ProgressHash, progress);
            await UniTask.Yield();
        }

        // Ends on the lower bound -0.1 used in the loop.
        _material.SetFloat(ProgressHash, -0.1f);
    }

    private async UniTask Shockwave(float duration, Transform followTarget)
    {
        float elapsed = 0f;
        while (elapsed < duration)
        {
            elapsed += Time.deltaTime * TimeManager.Instance.InverseTimeScale;
            // Keeps the wave on the target each frame before the progress update.
            transform.position = followTarget.position;
            float progress = elapsed / duration;
            float min = -0.1f;
            float max = 1f;
            progress.Normalize(ref min, ref max);
            _material.SetFloat(ProgressHash, progress);
            await UniTask.Yield();
        }

        _material.SetFloat(ProgressHash, -0.1f);
    }
}
