/*
 * Adds a numeric Id, set through Initialize, to SoundObject; every other override here forwards
 * straight to the base implementation, so setup, 2D or 3D handling, updating and waiting behave
 * exactly as in SoundObject.
 */
using System.Threading;
using Cysharp.Threading.Tasks;
using UnityEngine;

public class NetworkSoundObject : SoundObject
{
    public uint Id { get; private set; }

    /// <summary>
    /// Each call overwrites Id, and because the setter is private this is the way outside code
    /// assigns it.
    /// </summary>
    public void Initialize(uint id)
    {
        Id = id;
    }

    public override bool Equals(object other)
    {
        return base.Equals(other);
    }

    public override int GetHashCode()
    {
        return base.GetHashCode();
    }

    public override string ToString()
    {
        return base.ToString();
    }

    protected override void Awake()
    {
        base.Awake();
    }

    protected override void Transform2Dor3D(AudioType audioType)
    {
        base.Transform2Dor3D(audioType);
    }
    
    protected override UniTask UpdateAsync(Transform transform, CancellationToken cancellationToken = default)
    {
        return base.UpdateAsync(transform, cancellationToken);
    }

    protected override UniTask WaitForSoundEnd(float time, CancellationToken cancellationToken = default)
    {
        return base.WaitForSoundEnd(time, cancellationToken);
    }
}
