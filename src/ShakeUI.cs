/*
 * Shakes this transform's position with DOTween; StopShake kills its tweens and resets local
 * position to zero.
 */
using DG.Tweening;
using UnityEngine;

public class ShakeUI : MonoBehaviour
{
    public void Shake()
    {
        transform.DOShakePosition(0.5f, 10, 10, 90, false, true, ShakeRandomnessMode.Full);
    }

    public void Shake(float duration, float strength, int vibrato, float randomness)
    {
        // SetUpdate(true) makes this shake ignore Time.timeScale, so it still plays while paused.
        transform.DOShakePosition(duration, strength, vibrato, randomness, false, false).SetUpdate(true);
    }

    public void StopShake()
    {
        transform.DOKill();
        transform.localPosition = Vector3.zero;
    }
}
