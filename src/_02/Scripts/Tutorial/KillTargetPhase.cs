/*
 * Ends when the configured target entity dies on the server, and exposes the target's center so
 * the tutorial UI can place its marker there.
 */
using System;
using UnityEngine;

namespace _02.Scripts.Tutorial
{
    public class KillTargetPhase : StringPhase, ITargetTransformPhase, IUIPhase
    {
        [SerializeField]
        public LivingEntity target;
        public Transform TargetTransform => target?.Center;

        protected override void OnStartPhase()
        {
            if (!target)
            {
                throw new NullReferenceException("target is null");
            }

            target.OnServerDeadEvent += OnServerDead;
        }

        /// <summary>
        /// Detaches from the entity named in the event before ending. OnEndPhase then detaches from
        /// target again, which does nothing if the handler is already gone.
        /// </summary>
        private void OnServerDead(AttackEvent attackEvent)
        {
            if (attackEvent.target is LivingEntity livingEntity)
            {
                livingEntity.OnServerDeadEvent -= OnServerDead;
            }
            
            EndPhase();
        }

        protected override void OnEndPhase()
        {
            // Unity's bool check is false for a destroyed target, so no unsubscription is
            // attempted on it.
            if (!target)
            {
                return;
            }
            target.OnServerDeadEvent -= OnServerDead;
        }
    }
}
