/*
 * Keeps, per layer, the tag and full-path hash of the state last entered, plus a list of pending
 * waiters. Each Handle call completes and removes every waiter whose kind, tag and layer match. A
 * waiter added after an event has fired does not see that event, so GetCurrentTagHash is the way
 * to learn which state is already running. Cancelling a wait removes its waiter and makes the
 * await throw.
 */
using System.Collections.Generic;
using System.Threading;
using Cysharp.Threading.Tasks;
using UnityEngine;

namespace _02.Scripts.UI
{
    /// <summary>
    /// Receives the animator's state events from StateEventCollector and lets code await them by
    /// state tag: entering a state, its clip reaching its end, or leaving it.
    /// </summary>
    public class StateEventProxy : MonoBehaviour
    {
        private enum Kind { Enter, End, Exit }

        private class Waiter
        {
            public Kind Kind;
            public int TagHash, Layer;
            public bool IgnoreSameTag;
            public readonly UniTaskCompletionSource Source = new();
        }

        /// <summary>
        /// Layer index to tag hash. It is updated on enter and also on exit when the next tag is
        /// known.
        /// </summary>
        private readonly Dictionary<int, int> _currentTags = new();
        private readonly Dictionary<int, int> _currentNames = new();
        private readonly List<Waiter> _waiters = new();

        /// <summary>
        /// Both getters give 0 for a layer that has never had an enter.
        /// </summary>
        public int GetCurrentTagHash(int layer = 0) => _currentTags.TryGetValue(layer, out var tag) ? tag : 0;
        public int GetCurrentNameHash(int layer = 0) => _currentNames.TryGetValue(layer, out var name) ? name : 0;

        public void HandleStateEnter(AnimatorStateInfo stateInfo, int layer)
        {
            _currentTags[layer] = stateInfo.tagHash;
            _currentNames[layer] = stateInfo.fullPathHash;
            Complete(Kind.Enter, stateInfo.tagHash, layer, null);
        }

        public void HandleStateUpdate(AnimatorStateInfo stateInfo, int layer)
        {
            // normalizedTime counts loops, so 2.3 also passes. Each later update fires End again,
            // but a matched waiter was already removed, so it completes only once.
            if (stateInfo.normalizedTime >= 1f) Complete(Kind.End, stateInfo.tagHash, layer, null);
        }

        /// <summary>Leaving a state also ends it, if its clip had not reached the end.</summary>
        public void HandleStateExit(AnimatorStateInfo stateInfo, int layer, int? nextTagHash)
        {
            // The next tag is recorded before that state's own enter arrives; the name hash is
            // left until then.
            if (nextTagHash.HasValue) _currentTags[layer] = nextTagHash.Value;
            // End runs before Exit, so an End waiter also completes when the state is left before
            // its clip finishes.
            Complete(Kind.End, stateInfo.tagHash, layer, null);
            Complete(Kind.Exit, stateInfo.tagHash, layer, nextTagHash);
        }

        private void Complete(Kind kind, int tagHash, int layer, int? nextTagHash)
        {
            // Works on a copy because matching waiters are removed from _waiters inside the loop.
            foreach (var waiter in _waiters.ToArray())
            {
                if (waiter.Kind != kind || waiter.TagHash != tagHash || waiter.Layer != layer) continue;
                // A move to a state with the same tag is skipped. A null next tag never equals the
                // tag, so it counts as leaving.
                if (waiter.IgnoreSameTag && nextTagHash == tagHash) continue;
                _waiters.Remove(waiter);
                waiter.Source.TrySetResult();
            }
        }

        private async UniTask WaitAsync(Waiter waiter, CancellationToken cancellationToken)
        {
            _waiters.Add(waiter);
            // The registration is disposed once the await finishes, so a later cancel does
            // nothing. An already-cancelled token runs the callback at once, so the wait fails
            // immediately.
            using var registration = cancellationToken.Register(() =>
            {
                _waiters.Remove(waiter);
                waiter.Source.TrySetCanceled(cancellationToken);
            });
            await waiter.Source.Task;
        }

        public UniTask WaitForStateEnterByTagAsync(int tagHash, int layer = 0, CancellationToken cancellationToken = default) =>
            WaitAsync(new Waiter { Kind = Kind.Enter, TagHash = tagHash, Layer = layer }, cancellationToken);

        public UniTask WaitForStateEndByTagAsync(int tagHash, int layer = 0, CancellationToken cancellationToken = default) =>
            WaitAsync(new Waiter { Kind = Kind.End, TagHash = tagHash, Layer = layer }, cancellationToken);

        /// <summary>With ignoreSameTag, moving on to another state of the same tag is not leaving.</summary>
        public UniTask WaitForStateExitByTagAsync(int tagHash, int layer = 0, bool ignoreSameTag = false,
            CancellationToken ct = default) =>
            WaitAsync(new Waiter { Kind = Kind.Exit, TagHash = tagHash, Layer = layer, IgnoreSameTag = ignoreSameTag }, ct);
    }
}
