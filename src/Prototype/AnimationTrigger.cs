/*
 * A Unity component holds an inspector-configured array of UnityEvents. Trigger fires one of them
 * by index, and WaitTriggerAsync lets async code await the next firing of a given index, or its
 * cancellation.
 */
using System;
using System.Threading;
using Cysharp.Threading.Tasks;
using UnityEngine;
using UnityEngine.Events;
namespace Prototype
{
    public class AnimationTrigger : MonoBehaviour
    {
        [Serializable]
        public class TriggerEvent
        {
            public UnityEvent events = new UnityEvent();
        }
    
        public TriggerEvent[] onTriggers = Array.Empty<TriggerEvent>();
        
        public void Trigger(int index)
        {
            // An out-of-range index is ignored silently.
            if (index < 0 || index >= onTriggers.Length) return;
            onTriggers[index].events.Invoke();
        }
        
        public async UniTask WaitTriggerAsync(int index = 0, CancellationToken cancellationToken = default)
        {
            var tcs = new UniTaskCompletionSource();
        
            // With an out-of-range index the method completes at once instead of waiting.
            if (index < 0 || index >= onTriggers.Length) return;

            // TrySetResult means later firings before the listener is removed do nothing.
            UnityAction onTrigger = () => tcs.TrySetResult();
            onTriggers[index].events.AddListener(onTrigger);
        
            // On cancellation the await throws OperationCanceledException, and the finally block
            // still removes the listener.
            var registration = cancellationToken.Register(() => tcs.TrySetCanceled());
        
            try
            {
                await tcs.Task;
            }
            finally
            {
                await registration.DisposeAsync();
        
                // 呼び出した時に購読を解除
                onTriggers[index].events.RemoveListener(onTrigger);
            }
        }
    }
}
