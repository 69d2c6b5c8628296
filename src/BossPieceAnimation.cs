/*
 * Turns piece events into triggers on a sibling CustomNetworkAnimator. Floor and wall bounces
 * share the OnBounce trigger and differ only by the BounceType float, 0 or 1, while hits set
 * OnHit. Each method does nothing when no animator is present, and explosions do nothing here.
 */
using Mirror;
using UnityEngine;

public class BossPieceAnimation : NetworkBehaviour
{
    private CustomNetworkAnimator _networkAnimator;

    /// <summary>
    /// Parameter hashes are computed once for all instances.
    /// </summary>
    private static readonly int BounceTypeHash = Animator.StringToHash("BounceType");

    private static readonly int OnBounceHash = Animator.StringToHash("OnBounce");

    private static readonly int OnHitHash = Animator.StringToHash("OnHit");

    protected virtual void Awake()
    {
        _networkAnimator = GetComponent<CustomNetworkAnimator>();
    }

    public virtual void OnBounceBottom()
    {
        if (_networkAnimator == null)
        {
            return;
        }

        _networkAnimator.SetTrigger(OnBounceHash);

        _networkAnimator.SetFloat(BounceTypeHash, 0.0f);
    }

    public virtual void OnBounceWall()
    {
        if (_networkAnimator == null)
        {
            return;
        }

        _networkAnimator.SetTrigger(OnBounceHash);

        _networkAnimator.SetFloat(BounceTypeHash, 1.0f);
    }

    public virtual void OnHit(AttackEvent attackEvent)
    {
        if (_networkAnimator == null)
        {
            return;
        }

        _networkAnimator.SetTrigger(OnHitHash);
    }

    public virtual void OnExplosion(Vector3 position, Vector3 direction)
    {
    }
}
