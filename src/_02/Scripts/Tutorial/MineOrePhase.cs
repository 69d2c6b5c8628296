/*
 * Counts ore drops toward the repeat target by adding a handler to the ore item's drop-handling
 * chain while the phase runs. The target entity is only required at start and is used to place the
 * UI marker.
 */
using System;
using _02.Scripts.Util;
using Cysharp.Threading.Tasks;
using UnityEngine;

namespace _02.Scripts.Tutorial
{
    public class MineOrePhase : RepeatPhase, ITargetTransformPhase, IUIPhase
    {
        [SerializeField]
        public LivingEntity target;
        public Transform TargetTransform => target?.transform;

        protected override void OnStartPhase()
        {
            if (!target)
            {
                throw new NullReferenceException("target is null.");
            }
            
            InGameEvent.Item.OreItem.DropHandleProcessor.Add(OnOreDropHandle);
        }

        private void OnOreDropHandle(global::Entity ore, AttackEvent attackEvent, Action<global::Entity, AttackEvent> next)
        {
            // Calling next first keeps the normal drop handling. The increment waits for one
            // UniTask.Yield, so the phase can end only after the drop handling has returned.
            next.Invoke(ore, attackEvent);
            Func<UniTaskVoid> task = async () =>
            {
                await UniTask.Yield();
                CurrentRepeat.Value++;
            };
            task().Forget();
        }

        protected override void OnEndPhase()
        {
            InGameEvent.Item.OreItem.DropHandleProcessor.Remove(OnOreDropHandle);
        }
    }
}
