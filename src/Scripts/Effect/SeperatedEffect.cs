/*
 * Spawns copies of its own child particle systems at the transforms that an EffectDataContainer
 * lists for one StatusEffect, and removes them on stop or target change. Awake turns the children
 * into hidden templates. Each target change cancels any fade, destroys the current copies and, if
 * the target or a parent has a container, spawns new copies. The copies are tracked in
 * _activeParticleSystems, which the release, stop and fade paths read and clear. Stopping either
 * destroys the copies at once or starts a fade that lowers their start-color alpha before
 * destroying them; _fadeOutCancellationTokenSource lets later events cut that fade short.
 */
using Utils;
using System;
using System.Collections.Generic;
using System.Threading;
using Cysharp.Threading.Tasks;
using UnityEngine;
using System.Linq;

namespace Scripts.Effect
{
    public class SeperatedEffect : global::Effect
    {
        /// <summary>
        /// Selects which effectData entries this effect uses, both when spawning and when picking a
        /// random position.
        /// </summary>
        [SerializeField] private StatusEffect statusEffect;
        [Header("Fade Settings")] [SerializeField]
        private bool useFadeOut = true;

        [SerializeField] private float fadeOutDuration = 2f;
        /// <summary>
        /// Gives each fade frame's alpha from elapsed / fadeOutDuration; the default runs from 1 at
        /// the start to 0 at the end.
        /// </summary>
        [SerializeField] private AnimationCurve fadeCurve = AnimationCurve.EaseInOut(0, 1, 1, 0);

        // Cached references
        private ParticleSystem[] _particlePrefabs;
        private EffectDataContainer _effectDataContainer;

        // Track active systems
        private readonly List<ParticleSystem> _activeParticleSystems = new();

        // Track fade out operation
        private CancellationTokenSource _fadeOutCancellationTokenSource;

        protected override void Awake()
        {
            base.Awake();
            // Includes inactive children, so templates that are already switched off are still
            // found; deactivating them keeps the templates from playing, so only the spawned
            // copies show.
            _particlePrefabs = GetComponentsInChildren<ParticleSystem>(true);
            foreach (var particlePrefab in _particlePrefabs)
            {
                particlePrefab.gameObject.SetActive(false);
            }
        }

        public override void OnEnable()
        {
            base.OnEnable();
            // Refresh particles if we already have a target
            if (Target)
            {
                // Re-applying the current target respawns copies when the object is enabled again
                // with a target already set.
                OnTargetChanged(Target);
            }
        }

        /// <summary>
        /// Cancelling first makes a running fade stop at its next check; its handler then only
        /// removes its own snapshot, which ReleaseAllParticles has already destroyed, so the newly
        /// spawned copies are left alone.
        /// </summary>
        protected override void OnTargetChanged(Transform target)
        {
            base.OnTargetChanged(target);

            // Cancel any fade out in progress
            CancelFadeOut();

            // Clear current particles
            ReleaseAllParticles();

            // A null target leaves no copies alive.
            if (!target) return;
            transform.localScale = Vector3.one;

            _effectDataContainer = target.GetComponentInParent<EffectDataContainer>();
            // With no container the field is now null, so nothing spawns and
            // GetRandomEffectTransformPosition returns zero.
            if (!_effectDataContainer) return;

            // Spawn particles at transforms
            SpawnParticles();
        }

        /// <summary>
        /// Picks a random matching entry, then a random transform in it, and returns that
        /// transform's world position with z dropped. It returns Vector2.zero when there is no
        /// container, no matching entry, an empty array or a destroyed transform, and callers
        /// cannot tell this from a real point at the origin.
        /// </summary>
        public Vector2 GetRandomEffectTransformPosition()
        {
            if (!_effectDataContainer)
            {
                return Vector2.zero;
            }

            var list = _effectDataContainer.effectData.Where(effect => effect.statusEffect == statusEffect).ToList();
            if (list.Count == 0) return Vector2.zero;

            // Integer Random.Range excludes the upper bound, so any index from 0 to Count - 1 can
            // be picked.
            var effectData = list[UnityEngine.Random.Range(0, list.Count)];

            if (effectData.transforms.Length == 0) return Vector2.zero;
            var randomTransform = effectData.transforms[UnityEngine.Random.Range(0, effectData.transforms.Length)];
            if (!randomTransform) return Vector2.zero;
            return randomTransform.position;
        }

        private void SpawnParticles()
        {
            if (!_effectDataContainer)
            {
                return;
            }

            // Spawn particles at each transform
            foreach (var effectData in _effectDataContainer.effectData)
            {
                if (effectData.statusEffect == statusEffect)
                {
                    // Loop through transforms with wrap-around for particle prefabs
                    for (var i = 0; i < effectData.transforms.Length; i++)
                    {
                        var targetTransform = effectData.transforms[i];
                        if (!targetTransform) continue;

                        // Get particle prefab with wrap-around
                        var prefabIndex = i % _particlePrefabs.Length;
                        // Templates are reused in turn, e.g. with 2 templates and 5 transforms the
                        // indices are 0, 1, 0, 1, 0.
                        var particlePrefab = _particlePrefabs[prefabIndex];

                        // Each copy is parented to its transform while keeping its world position,
                        // then moved onto that transform's position.
                        try
                        {
                            // Create new particle instance
                            var particleInstance =
                                Instantiate(particlePrefab, targetTransform, true);

                            // Set transform values first using direct properties
                            particleInstance.transform.position = targetTransform.position;
                            // Rotation and scale are set relative to the new parent by copying the
                            // target's own local values, not by matching it in world space.
                            particleInstance.transform.localRotation = targetTransform.localRotation;
                            particleInstance.transform.localScale = targetTransform.localScale;
                            // The copy is cloned from an inactive template, so it stays inactive
                            // until this line.
                            particleInstance.gameObject.SetActive(true);
                            // Then play
                            particleInstance.Play();
                            _activeParticleSystems.Add(particleInstance);
                        }
                        catch (Exception e)
                        {
                            // Errors are logged for each copy, so the remaining transforms still
                            // get theirs.
                            Debug.LogError($"Error spawning particle: {e.Message}");
                        }
                    }
                }
            }
        }

        private void ReleaseAllParticles()
        {
            foreach (var t in _activeParticleSystems)
            {
                // The Unity null check skips copies already destroyed elsewhere; Destroy only
                // takes effect at the end of the frame, so deactivating first hides the copy at
                // once.
                if (t && t.gameObject)
                {
                    // Stop emission first
                    t.gameObject.SetActive(false);

                    // Destroy the gameObject
                    Destroy(t.gameObject);
                }
            }

            _activeParticleSystems.Clear();
        }

        public override void StopAndRelease(ParticleSystemStopBehavior stopBehavior = ParticleSystemStopBehavior.StopEmitting)
        {
            // The fade path is taken only when fading is on and copies exist; otherwise each live
            // copy is stopped and all are destroyed at once.
            if (useFadeOut && _activeParticleSystems.Count > 0)
            {
                // Forget runs the fade without awaiting it, so base.StopAndRelease below runs
                // right after the fade starts, not after it ends.
                FadeOutAndReleaseAsync(stopBehavior, this.GetCancellationTokenOnDestroy()).Forget();
            }

            else
            {
                // withChildren is true only for StopEmittingAndClear, e.g. plain StopEmitting
                // passes false.
                var withChildren = (stopBehavior == ParticleSystemStopBehavior.StopEmittingAndClear);
                foreach (var t in _activeParticleSystems)
                {
                    if (t)
                    {
                        t.Stop(withChildren);
                    }
                }

                ReleaseAllParticles();
            }

            base.StopAndRelease(stopBehavior);
        }


        /// <summary>
        /// Works on a snapshot of the live copies, so list changes during the await don't change
        /// which systems this fade handles. With the default 2 s and curve, 1 s in gives t = 0.5
        /// and alpha 0.5. A duration of 0 or less skips the loop and releases at once.
        /// </summary>
        private async UniTaskVoid FadeOutAndReleaseAsync(ParticleSystemStopBehavior stopBehavior,
            CancellationToken cancellationToken)
        {
            CancellationTokenSource linkedCts = null;
            CancellationTokenSource ownCts = null;
            List<ParticleSystem> validSystems = null;
            try
            {
                // Cancel any existing fade out first
                CancelFadeOut();

                // Create a new token source for this fade operation
                ownCts = new CancellationTokenSource();
                // Publishing the source lets CancelFadeOut, called by a newer fade, a target
                // change, OnDisable or OnDestroy, cancel this fade.
                _fadeOutCancellationTokenSource = ownCts;
                // The linked token fires on either this component's destruction or that
                // cancellation.
                linkedCts =
                    CancellationTokenSource.CreateLinkedTokenSource(cancellationToken,
                        _fadeOutCancellationTokenSource.Token);
                var combinedToken = linkedCts.Token;

                // Store to local variable to avoid race conditions
                validSystems = new List<ParticleSystem>(_activeParticleSystems.Count);
                for (var i = 0; i < _activeParticleSystems.Count; i++)
                {
                    var system = _activeParticleSystems[i];
                    if (system)
                    {
                        validSystems.Add(system);
                    }
                }

                // Stop emission if required
                var withChildren = (stopBehavior == ParticleSystemStopBehavior.StopEmittingAndClear);
                for (var i = 0; i < validSystems.Count; i++)
                {
                    validSystems[i].Stop(withChildren);
                }

                // Store initial color alphas
                var initialColors = new Color[validSystems.Count];
                for (var i = 0; i < validSystems.Count; i++)
                {
                    // Only the start color is stored and rewritten: alpha replaces its original
                    // value, while RGB keeps the stored value.
                    initialColors[i] = validSystems[i].main.startColor.color;
                }

                // Fade out
                var elapsedTime = 0f;
                while (elapsedTime < fadeOutDuration)
                {
                    combinedToken.ThrowIfCancellationRequested();

                    // Uses scaled time, unlike the text presets, so a time scale of 0 keeps
                    // elapsedTime from advancing.
                    elapsedTime += Time.deltaTime;
                    var alpha = fadeCurve.Evaluate(elapsedTime / fadeOutDuration);

                    for (var i = 0; i < validSystems.Count; i++)
                    {
                        var ps = validSystems[i];
                        if (ps)
                        {
                            var main = ps.main;
                            var color = initialColors[i];
                            color.a = alpha;
                            main.startColor = color;
                        }
                    }

                    // Throws on cancellation while waiting, which lands in the catch below.
                    await UniTask.Yield(PlayerLoopTiming.Update, combinedToken);
                }

                // Releases every tracked copy, including any that are not in this fade's snapshot.
                ReleaseAllParticles();
            }
            catch (OperationCanceledException)
            {
                // Ensure this fade's particles are released even if operation is cancelled, unless a
                // newer fade has taken them over
                if (validSystems != null && (_fadeOutCancellationTokenSource == null ||
                                             _fadeOutCancellationTokenSource == ownCts))
                {
                    foreach (var system in validSystems)
                    {
                        // Removing these entries from the tracked list keeps a later
                        // ReleaseAllParticles from handling them again.
                        _activeParticleSystems.Remove(system);
                        if (system)
                        {
                            system.gameObject.SetActive(false);
                            Destroy(system.gameObject);
                        }
                    }
                }
            }
            catch (Exception e)
            {
                // Any other failure falls back to destroying every tracked copy.
                Debug.LogError($"Error during fade out: {e.Message}");

                // Make sure particles are released on error
                ReleaseAllParticles();
            }
            finally
            {
                linkedCts?.Dispose();
                // If CancelFadeOut already ran, the field is null here; a source created by a newer
                // fade is left for that fade.
                if (_fadeOutCancellationTokenSource == ownCts)
                {
                    _fadeOutCancellationTokenSource?.Dispose();
                    _fadeOutCancellationTokenSource = null;
                }
            }
        }

        // Cancel fade out operation
        private void CancelFadeOut()
        {
            // Cancel runs before Dispose so the running fade sees the request; the fade's handlers
            // compare their own source against the cleared field.
            _fadeOutCancellationTokenSource?.Cancel();
            _fadeOutCancellationTokenSource?.Dispose();
            _fadeOutCancellationTokenSource = null;
        }

        private void OnDestroy()
        {
            // Cancel any pending fade operations
            CancelFadeOut();
            ReleaseAllParticles();
        }

        /// <summary>
        /// Disabling only cancels the fade; because the field is null by then, the fade's handler
        /// destroys its snapshot, while copies that are not fading stay in place.
        /// </summary>
        public override void OnDisable()
        {
            CancelFadeOut();
        }
    }
}
