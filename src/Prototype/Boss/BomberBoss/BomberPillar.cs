/*
 * A pooled map element that the boss stands on: Initialize binds it to a BomberMap, Break takes it
 * off the map's grid and plays a break animation, and OnHideEnd returns it to the pool.
 */
using UnityEngine;

namespace Prototype.Boss.BomberBoss
{
    public class BomberPillar : MonoBehaviour, IBomberMapElement, IPoolDespawn
    {
        [SerializeField] public Transform standTransform;
        [SerializeField] public Animator animator;
        
        /// <summary>
        /// Recomputed from the world position on every read, so it needs Initialize to have set Map
        /// first.
        /// </summary>
        public Vector2Int CurrentMapPosition => Map.GetMapPosition(transform.position);
        protected BomberMap Map { get; private set; }
        
        public virtual void Break()
        {
            var position = CurrentMapPosition;
            
            // The grid cell is freed at once, while the break animation has only just started.
            Map.RemoveElementAtPosition(position);
            animator.SetTrigger(AnimatorHash.Break);
        }

        public virtual void OnHideEnd()
        {
            PoolManager.Release(this);
        }

        public virtual void OnDespawned()
        {
            animator.Rebind();
        }

        public virtual void Initialize(BomberMap map)
        {
            Map = map;
            animator.Rebind();
        }
    }
}
