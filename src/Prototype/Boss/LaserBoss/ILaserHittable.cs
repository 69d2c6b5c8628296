using UnityEngine;

namespace Prototype.Boss.LaserBoss
{
    /// <summary>What a laser beam that stops on it tells it.</summary>
    public struct LaserHitInfo
    {
        public Entity attacker;
        public Vector2 hitPoint;
        public Vector2 hitNormal;
        public LaserOrigin laserOrigin;
        public float damagePerSecond;
    }

    /// <summary>Something that reacts when a laser beam stops on it (every frame it touches).</summary>
    public interface ILaserHittable
    {
        void LaserHit(LaserHitInfo laserHitInfo);
    }
}
