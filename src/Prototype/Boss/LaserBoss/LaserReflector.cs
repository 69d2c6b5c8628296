/*
 * Marks colliders that LaserOrigin bounces its beam off, and raises reflectedEvent on every
 * LaserHit, which arrives each frame the damaging beam touches it.
 */
using DG.Tweening;
using UnityEngine;
using Utils;
using Utils.SCVs;

namespace Prototype.Boss.LaserBoss
{
    public class LaserReflector : MonoBehaviour, ILaserHittable
    {
        [SerializeField] private UnityEngine.Events.UnityEvent reflectedEvent;

        [SerializeField] private LaserOrigin laserOriginPrefab;

        private void Awake()
        {
        }

        public void LaserHit(LaserHitInfo laserHitInfo)
        {
            reflectedEvent.Invoke();
        }
    }
}
