/*
 * Pooled visual effect that plays every particle system and VFX Graph under its object, can follow
 * a target transform each LateUpdate, and returns itself to a pool when its timer ends, its target
 * goes away or a caller stops it. Enabling restarts playback, restores the default duration and
 * starts the despawn timer. SetDuration, OnDisable and LazyRelease cancel or replace one shared
 * cancellation token source, so only the latest timer or wait can finish. Release stops emission
 * and waits for particles to die. It then undoes the color and lifetime overrides saved in the
 * original-value dictionaries and hands the object to the network pool on the server or to the
 * local pool otherwise.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using Cysharp.Threading.Tasks;
using Items;
using Mirror;
using UnityEngine;
using UnityEngine.VFX;
using ZLinq;
using ZLinq.Linq;
using Debug = UnityEngine.Debug;

[PrefabLabel("Effect")]
public class Effect : MonoBehaviour, IDisposable
{
    /// <summary>
    /// Registry of currently enabled effects: added in OnEnable, removed in OnDisable and
    /// OnDestroy, and searched by GetEffectsByName.
    /// </summary>
    private static readonly HashSet<Effect> AllEffects = new HashSet<Effect>();

    /// <summary>
    /// Only these particle systems are recolored by ChangeColor and restored by
    /// ResetParticleSystemColors; every VFX with a Color property is recolored regardless of this
    /// list.
    /// </summary>
    [SerializeField] private List<ParticleSystem> overrideColorPS = new();
    /// <summary>
    /// Each listed system's own transform gets the same localScale as the root in SetScale.
    /// </summary>
    [SerializeField] private List<ParticleSystem> overrideScalePS = new();
    /// <summary>
    /// Listed systems get their shape module scale set in SetScale, and their emission rate
    /// multiplier too when emission is requested.
    /// </summary>
    [SerializeField] private List<ParticleSystem> overrideShapeScalePS = new();
    /// <summary>
    /// When set, every release clears particles at once instead of letting them fade, and the
    /// completion wait is skipped.
    /// </summary>
    [SerializeField] private bool isKillInstantly;

    /// <summary>
    /// Seconds WaitForEffectsToComplete polls before it force-clears everything and returns, so a
    /// looping or stuck system cannot hold the effect forever.
    /// </summary>
    [SerializeField] private float maxCompletionWaitTime = 10f;

    /// <summary>
    /// Shared by the despawn timer, the completion wait and release; each of them cancels and
    /// replaces it, so starting a new one stops the previous one. It is always linked to
    /// destroyCancellationToken, so destroying the object cancels it as well.
    /// </summary>
    private CancellationTokenSource _cancellationTokenSource;
    private Vector2 _offset = Vector2.zero;
    private bool _setRotation;

    /// <summary>
    /// Seconds until auto despawn; positive infinity means no timer, and zero or less means waiting
    /// for the particles to die out instead of a fixed time.
    /// </summary>
    private float _duration;
    /// <summary>
    /// Duration computed once in Awake and restored by ResetState on each enable, so a SetDuration
    /// from an earlier use does not carry over.
    /// </summary>
    private float _defaultDuration;

    private ParticleSystem[] _particleSystems = Array.Empty<ParticleSystem>();

    /// <summary>
    /// Original values are saved the first time a property is overridden, keyed by component; the
    /// reset methods write them back and remove the entries, so the next override saves afresh.
    /// </summary>
    private readonly Dictionary<ParticleSystem, float> _originalLifeTimes = new();
    private readonly Dictionary<ParticleSystem, Color> _originalColors = new();
    private readonly Dictionary<ParticleSystem, ParticleSystem.MinMaxCurve> _originalCurves = new();
    private readonly Dictionary<VisualEffect, float> _originalVFXLifeTimes = new();
    private readonly Dictionary<VisualEffect, Color> _originalVFXColors = new();

    protected Transform Target;

    private VisualEffect[] _visualEffects = Array.Empty<VisualEffect>();

    /// <summary>
    /// The first ParticleSystem returned by GetComponentsInChildren, which lists the object's own
    /// component before its children's; its main duration becomes the default duration.
    /// </summary>
    protected ParticleSystem TopParticleSystem { get; private set; }

    private Vector3 _originalScale;

    private NetworkIdentity _networkIdentity;
    public bool IsDisposed { get; private set; }
    public ItemEffect ItemEffect { get; private set; }

    /// <summary>
    /// True when nothing is left to play: either no effects exist at all, or no particle system is
    /// alive and no VFX has live particles or an awake system. A VFX whose query throws counts as
    /// not alive.
    /// </summary>
    public bool IsEffectCompleted
    {
        get
        {
            if (!AnyEffectsExist()) return true;

            var particleSystemsAlive = _particleSystems.Any(system => system && system.IsAlive());
            var visualEffectsAlive = false;
            foreach (var vfx in _visualEffects.Where(vfx => vfx))
            {
                try
                {
                    visualEffectsAlive |= vfx.aliveParticleCount > 0 || vfx.HasAnySystemAwake();

                }
                catch (Exception)
                {
                    // ignored
                }
            }

            return !particleSystemsAlive && !visualEffectsAlive;
        }
    }

    /// <summary>
    /// Returns a lazy ZLinq query, so the registry is filtered when the result is enumerated, not
    /// when this is called. Matching is a case-sensitive substring test on the GameObject name, and
    /// destroyed effects are skipped.
    /// </summary>
    public static ValueEnumerable<Where<FromEnumerable<Effect>, Effect>, Effect> GetEffectsByName(string name)
    {
        return AllEffects.Where(effect => effect && effect.name.Contains(name));
    }

    #region Lifecycle

    /// <summary>
    /// Caches components and computes the default duration once. Particle systems are gathered
    /// before VFX, and InitializeVFX may then raise _duration to a VFX lifetime or to infinity.
    /// </summary>
    protected virtual void Awake()
    {
        _cancellationTokenSource =
            CancellationTokenSource.CreateLinkedTokenSource(destroyCancellationToken);
        ItemEffect = GetComponent<ItemEffect>();
        _networkIdentity = GetComponent<NetworkIdentity>();

        InitializeParticleSystems();
        InitializeVFX();
        _defaultDuration = _duration;
    }

    /// <summary>
    /// Runs after all Update calls, so the effect snaps to where its target ended up this frame.
    /// </summary>
    private void LateUpdate()
    {
        UpdatePosition();
    }

    /// <summary>
    /// Order matters: ResetState restores the default duration and replaces the token before
    /// InitializeDespawnTimer starts a timer on it. The scale is captured here so ReleaseToPool can
    /// undo SetScale before the object is reused.
    /// </summary>
    public virtual void OnEnable()
    {
        ResetState();
        PlayEffects();
        _originalScale = transform.localScale;
        InitializeDespawnTimer();

        IsDisposed = false;
        AllEffects.Add(this);
    }

    /// <summary>
    /// Cancelling stops a pending despawn timer or completion wait, so an old timer cannot release
    /// a disabled, pooled object a second time.
    /// </summary>
    public virtual void OnDisable()
    {
        IsDisposed = true;
        _cancellationTokenSource?.Cancel();
        AllEffects.Remove(this);
    }

    private void OnDestroy()
    {
        IsDisposed = true;
        if (_cancellationTokenSource != null)
        {
            _cancellationTokenSource.Cancel();
            _cancellationTokenSource.Dispose();
            _cancellationTokenSource = null;
        }

        AllEffects.Remove(this);
    }

    /// <summary>
    /// Drops the token first, then goes through StopAndRelease; with no token left, LazyRelease
    /// skips its cancel step, and WaitForEffectsToComplete creates a new linked token if it has to
    /// wait.
    /// </summary>
    public void Dispose()
    {
        if (_cancellationTokenSource != null)
        {
            _cancellationTokenSource.Cancel();
            _cancellationTokenSource.Dispose();
            _cancellationTokenSource = null;
        }

        StopAndRelease(ParticleSystemStopBehavior.StopEmitting);
    }

    #endregion

    #region Initialization

    /// <summary>
    /// Includes inactive children. The default duration is the top system's main duration only when
    /// no particle system loops; any looping system makes it infinite, so no despawn timer starts.
    /// Example: one-shot systems of 2 and 5 seconds, with the 2-second one first, give 2.
    /// </summary>
    private void InitializeParticleSystems()
    {
        _particleSystems = GetComponentsInChildren<ParticleSystem>(true);
        if (_particleSystems.Length == 0) return;

        TopParticleSystem = _particleSystems[0];
        _duration =
            _particleSystems.All(system => !system.main.loop)
            && _visualEffects.All(vfx => !vfx || !vfx.HasBool("Loop") || !vfx.GetBool("Loop")) ?
                TopParticleSystem.main.duration :
                Mathf.Infinity;
    }

    /// <summary>
    /// Example: with a top-system duration of 0.5 and a VFX exposing lifetime 3, _duration becomes
    /// max(0.5, 3) = 3. With no lifetime property it becomes max(0.5, 1) = 1, because the search
    /// starts at 1. A VFX with loop set makes it infinite, and Max keeps that.
    /// </summary>
    private void InitializeVFX()
    {
        _visualEffects = GetComponentsInChildren<VisualEffect>(true);
        if (_visualEffects.Length == 0) return;

        // Find maximum lifetime from all VFX
        var maxLifetime = 1f;
        foreach (var vfx in _visualEffects)
        {
            if (!vfx) continue;

            // Check for lifetime property
            if (vfx.HasFloat("lifetime")) maxLifetime = Mathf.Max(maxLifetime, vfx.GetFloat("lifetime"));

            // Check if any VFX is looping
            if (vfx.HasBool("loop") && vfx.GetBool("loop")) _duration = Mathf.Infinity;
        }

        // Extend duration to at least the longest lifetime found
        if (maxLifetime > 0) _duration = Mathf.Max(_duration, maxLifetime);
    }

    #endregion

    #region State Management

    /// <summary>
    /// Cancels whatever timer or wait the previous use left running and creates a fresh token, then
    /// restarts every system; Reinit clears VFX particles left from the previous play before Play.
    /// </summary>
    private void ResetState()
    {
        Target = null;
        _duration = _defaultDuration;

        if (_cancellationTokenSource != null)
        {
            _cancellationTokenSource.Cancel();
            _cancellationTokenSource.Dispose();
        }

        _cancellationTokenSource = CancellationTokenSource
            .CreateLinkedTokenSource(destroyCancellationToken);

        foreach (var ps in _particleSystems.Where(ps => ps)) ps.Play();
        foreach (var vfx in _visualEffects.Where(vfx => vfx))
        {
            vfx.Reinit();
            vfx.Play();
        }
    }

    /// <summary>
    /// An infinite duration starts no timer; the effect then stays until StopAndRelease, Dispose or
    /// losing its target releases it.
    /// </summary>
    private void InitializeDespawnTimer()
    {
        if (!float.IsPositiveInfinity(_duration)) Despawn().Forget();
    }

    #endregion

    #region Position and Target

    private void UpdatePosition()
    {
        // The `is null` check bypasses Unity's overloaded equality, so only a target that was
        // never set or was cleared returns here; a destroyed target still passes and is released
        // below.
        if (Target is null) return;

        // The 2D offset is added in world space with z = 0: a target at (1, 2, 5) with offset (0,
        // 0.5) puts the effect at (1, 2.5, 5).
        if (Target) transform.position = Target.transform.position + (Vector3)_offset;
        if (Target && _setRotation) transform.rotation = Target.transform.rotation;

        // Checked after the position copy, so the effect moves to a deactivated target one last
        // time before it stops following it; a destroyed target is let go at once.
        if (!Target || !Target.gameObject.activeInHierarchy)
        {
            // Cleared first so this branch fires only once; LazyRelease's IsDisposed guard absorbs
            // any other release already in progress.
            Target = null;
            LazyRelease(ParticleSystemStopBehavior.StopEmitting).Forget();
        }
    }

    /// <summary>
    /// Turns rotation following off; the other overload sets it again after calling this one.
    /// OnTargetChanged runs after Target is assigned, so an override sees the new value.
    /// </summary>
    public void SetTarget(Transform target, Vector2 offset)
    {
        _offset = offset;
        _setRotation = false;
        Target = target;
        OnTargetChanged(Target);
    }

    /// <summary>
    /// childFollow snaps the children once at call time; later frames move only the root.
    /// </summary>
    public void SetTarget(Transform target, bool childFollow = false, bool setRotation = false)
    {
        SetTarget(target, Vector2.zero);
        _setRotation = setRotation;

        if (childFollow) MakeChildFollow();
    }

    /// <summary>
    /// GetComponentsInChildren without includeInactive skips inactive children. Each active
    /// descendant gets the root's world position and rotation, and the root's localScale value as
    /// its own localScale.
    /// </summary>
    private void MakeChildFollow()
    {
        foreach (var t in GetComponentsInChildren<Transform>())
        {
            if (t == transform) continue;
            t.transform.SetPositionAndRotation(transform.position, transform.rotation);
            t.transform.localScale = transform.localScale;
        }
    }

    #endregion

    #region Duration and Lifetime

    /// <summary>
    /// Infinity cancels the token, which stops any pending timer or completion wait and leaves the
    /// effect alive. Any other value restarts the timer from now: SetDuration(3) at time 10
    /// followed by SetDuration(5) at time 12 releases at 17, and 0 waits for the particles to
    /// finish instead.
    /// </summary>
    public void SetDuration(float duration)
    {
        _duration = duration;

        if (float.IsPositiveInfinity(duration))
        {
            _cancellationTokenSource?.Cancel();
            return;
        }

        Despawn().Forget();
    }

    /// <summary>
    /// Replacing the token before waiting cancels any earlier Despawn or wait, so only the most
    /// recent timer can release the effect.
    /// </summary>
    private async UniTask Despawn()
    {
        if (_cancellationTokenSource != null)
        {
            _cancellationTokenSource.Cancel();
            _cancellationTokenSource.Dispose();
        }

        _cancellationTokenSource = CancellationTokenSource
            .CreateLinkedTokenSource(destroyCancellationToken);

        // With no particle system or VFX left there is nothing to wait for, and this timer
        // releases nothing.
        if (!AnyEffectsExist()) return;

        // A zero or negative duration means waiting until the particles die out, limited by
        // maxCompletionWaitTime, instead of waiting for a fixed time. The wait ends quietly when
        // cancelled, so a cancelled timer must not release the effect afterwards.
        if (_duration <= 0)
        {
            var token = _cancellationTokenSource.Token;
            await WaitForEffectsToComplete();
            if (token.IsCancellationRequested) return;
            await LazyRelease(ParticleSystemStopBehavior.StopEmitting);
            return;
        }

        try
        {
            // Counts scaled game time. Cancelling the token makes the wait throw
            // OperationCanceledException, which is caught below without releasing anything.
            await UniTask.WaitForSeconds(
                _duration,
                cancellationToken: _cancellationTokenSource.Token
            );
            await LazyRelease(ParticleSystemStopBehavior.StopEmitting);
        }
        catch (OperationCanceledException)
        {
            // Effect was cancelled, likely returned to pool
        }
        catch (Exception ex)
        {
            // Any other failure is logged, and the effect is still released so it does not stay
            // out of the pool.
            Debug.LogError($"[Effect] Error during Despawn: {ex.Message}");
            await LazyRelease(ParticleSystemStopBehavior.StopEmitting);
        }
    }

    /// <summary>
    /// `!this` is false once the object is destroyed. Particle systems are searched fresh and only
    /// on active objects, while VFX come from the cached array and count whenever the component
    /// still exists.
    /// </summary>
    private bool AnyEffectsExist()
    {
        if (!this) return false;

        var particleSystem = GetComponentInChildren<ParticleSystem>();
        var anyVisualEffect = _visualEffects.Any(vfx => vfx);

        return particleSystem || anyVisualEffect;
    }

    #endregion

    #region Effect Management

    /// <summary>
    /// Polls every frame until the effects finish, the object is destroyed or the time limit
    /// passes. Cancellation and any other exception end the wait silently, so callers must check
    /// the token themselves afterwards.
    /// </summary>
    private async UniTask WaitForEffectsToComplete()
    {
        // If there is no token source, create a new one
        if (_cancellationTokenSource == null)
            _cancellationTokenSource = CancellationTokenSource
                .CreateLinkedTokenSource(destroyCancellationToken);

        var combinedToken = _cancellationTokenSource.Token;
        // Example: a wait started at Time.time 4 with maxCompletionWaitTime 10 force-clears all
        // effects and ends on the first frame where Time.time is above 14.
        var startTime = Time.time;

        try
        {
            await UniTask.WaitUntil(
                () =>
                {
                    // Maximum wait time to prevent hanging
                    if (Time.time - startTime > maxCompletionWaitTime)
                    {
                        StopAllEffects(ParticleSystemStopBehavior.StopEmittingAndClear);
                        return true;
                    }

                    // `!this` ends the wait when the object was destroyed between frames.
                    return !this || IsEffectCompleted;
                },
                cancellationToken: combinedToken
            );
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception)
        {
        }
    }

    /// <summary>
    /// IsDisposed makes this run once per enable cycle, so releases from losing the target, the
    /// timer and StopAndRelease collapse into one; OnEnable clears the flag again.
    /// </summary>
    private async UniTask LazyRelease(
        ParticleSystemStopBehavior stopBehavior = ParticleSystemStopBehavior.StopEmitting)
    {
        if (!this || IsDisposed) return;
        IsDisposed = true;

        // Cancel any existing operations
        if (_cancellationTokenSource != null)
        {
            // Cancelling the old token stops a pending timer. The fresh token lets a later
            // cancellation, such as OnDisable or SetDuration(infinity), abort this release during
            // its wait.
            _cancellationTokenSource.Cancel();
            _cancellationTokenSource.Dispose();
            _cancellationTokenSource = CancellationTokenSource
                .CreateLinkedTokenSource(destroyCancellationToken);
        }

        // If no effects exist, immediately release
        if (!AnyEffectsExist())
        {
            ReleaseToPool();
            return;
        }

        // Stop effects
        if (isKillInstantly) stopBehavior = ParticleSystemStopBehavior.StopEmittingAndClear;

        StopAllEffects(stopBehavior);

        if (!this) return;

        // Wait for effects to complete if we should not kill instantly
        if (!isKillInstantly && !float.IsPositiveInfinity(_duration))
        {
            // With an infinite duration this wait is skipped, and the object is released right
            // after StopAllEffects even if stopped particles are still visible.
            try
            {
                await WaitForEffectsToComplete();
            }
            catch (OperationCanceledException)
            {
                return;
            }
            catch (Exception ex)
            {
                Debug.LogError($"[Effect] Error during LazyRelease: {ex.Message}");
            }
        }

        // Final safety check
        if (!this || (_cancellationTokenSource is { Token.IsCancellationRequested: true })) return;

        // Overrides are undone before release, so a reused instance starts with its authored
        // colors and lifetimes.
        ResetEffects();
        ReleaseToPool();
    }

    /// <summary>
    /// Stop(true, ...) also stops child systems. Each system has its own try/catch, so one failure
    /// does not leave the rest playing. With the clear behavior, particles are cleared and each VFX
    /// is reinitialized, which removes its particles.
    /// </summary>
    private void StopAllEffects(ParticleSystemStopBehavior stopBehavior)
    {
        foreach (var system in _particleSystems.Where(system => system))
            try
            {
                system.Stop(true, stopBehavior);
                if (stopBehavior != ParticleSystemStopBehavior.StopEmittingAndClear) continue;

                system.Clear();
                if (system.main.loop) system.Clear();
            }
            catch (Exception ex)
            {
                Debug.LogError($"[Effect] Error stopping particle system: {ex.Message}");
            }

        foreach (var vfx in _visualEffects.Where(vfx => vfx))
            try
            {
                vfx.Stop();
                if (stopBehavior == ParticleSystemStopBehavior.StopEmittingAndClear)
                    vfx.Reinit();
            }
            catch (Exception ex)
            {
                Debug.LogError($"[Effect] Error stopping VFX: {ex.Message}");
            }
    }

    private void ReleaseToPool()
    {
        // Cleared before the destroyed-object check, so LateUpdate stops following even if the
        // release goes no further.
        Target = null;
        if (!this) return;

        try
        {
            transform.localScale = _originalScale;

            if (_networkIdentity)
            {
                // On a client, a networked effect returns here without being released; its scale
                // has already been restored.
                if (!NetworkServer.active) return;
                NetworkPoolManager.Release(_networkIdentity);
            }
            else PoolManager.Release(gameObject);
        }
        catch (Exception ex)
        {
            Debug.LogError($"[Effect] Error releasing to pool: {ex.Message}");
        }
    }

    private void ResetEffects()
    {
        ResetColor();
        ResetLifeTime();
        ResetVFXProperties();
    }

    /// <summary>
    /// isKillInstantly replaces the requested behavior with an immediate clear. The call returns at
    /// once, and the release finishes asynchronously.
    /// </summary>
    public virtual void StopAndRelease(
        ParticleSystemStopBehavior stopBehavior = ParticleSystemStopBehavior.StopEmitting)
    {
        if (isKillInstantly)
        {
            LazyRelease(ParticleSystemStopBehavior.StopEmittingAndClear).Forget();
            return;
        }

        LazyRelease(stopBehavior).Forget();
    }

    #endregion

    #region Effect Playback

    private void PlayEffects()
    {
        foreach (var ps in _particleSystems.Where(ps => ps)) ps.Play();
        _visualEffects.ForEach(vfx =>
        {
            if (vfx)
                vfx.Play();
        });
    }

    /// <summary>
    /// Detaches from the target and removes current particles without stopping emission or the
    /// despawn timer, so systems that are still playing keep emitting.
    /// </summary>
    public void Clear()
    {
        Target = null;
        _offset = Vector2.zero;
        foreach (var ps in _particleSystems.Where(ps => ps)) ps.Clear();
        foreach (var vfx in _visualEffects.Where(vfx => vfx)) vfx.Reinit();
    }

    /// <summary>
    /// Only transform.localScale is put back on release, from the value saved in OnEnable; shape
    /// scale, emission multiplier and the VFX Scale property keep the last values set here.
    /// </summary>
    public void SetScale(Vector3 scale, bool emission = false)
    {
        // Set transform scale
        transform.localScale = scale;

        // Handle override scale particle systems
        foreach (var ps in overrideScalePS.Where(ps => ps))
            ps.transform.localScale = scale;

        // Handle particle systems with shape scale override
        foreach (var ps in overrideShapeScalePS.Where(ps => ps))
        {
            var shape = ps.shape;
            shape.scale = scale;

            if (!emission) continue;

            var emissionModule = ps.emission;
            // The multiplier is set to scale.x rather than multiplied with the old value: scale
            // (2, 1, 1) gives 2 whatever it was before.
            emissionModule.rateOverTimeMultiplier = scale.x;
        }

        // Handle VFX scale
        foreach (var vfx in _visualEffects.Where(vfx => vfx))
            if (vfx.HasVector3("Scale"))
                vfx.SetVector3("Scale", scale);
    }

    #endregion

    #region Lifetime Modification

    /// <summary>
    /// Unlike ChangeColor, this changes every particle system found in children, not only the
    /// systems on an override list.
    /// </summary>
    public void ChangeLifeTime(float lifeTime, ValueModifyType lifeTimeMode = ValueModifyType.Fix)
    {
        foreach (var ps in _particleSystems.Where(ps => ps))
            ChangeParticleSystemLifetime(ps, lifeTime, lifeTimeMode);
        foreach (var vfx in _visualEffects.Where(vfx => vfx))
            ChangeVFXLifetime(vfx, lifeTime, lifeTimeMode);
    }

    /// <summary>
    /// Curve-mode lifetimes save the whole curve, and other modes save the constant; either is
    /// saved only on the first change. Constant lifetimes are modified from their current value, so
    /// Multiply compounds: 2 seconds multiplied by 2 twice gives 8.
    /// </summary>
    private void ChangeParticleSystemLifetime(ParticleSystem ps, float lifeTime,
        ValueModifyType lifeTimeMode)
    {
        var main = ps.main;

        // Store original lifetime if not already stored
        if (!_originalLifeTimes.ContainsKey(ps) && !_originalCurves.ContainsKey(ps))
        {
            if (main.startLifetime.mode == ParticleSystemCurveMode.Curve)
                _originalCurves[ps] = main.startLifetime;
            else
                _originalLifeTimes[ps] = main.startLifetime.constant;
        }

        if (main.startLifetime.mode == ParticleSystemCurveMode.Curve)
        {
            main.startLifetime = GetChangedCurve(lifeTime, lifeTimeMode, main.startLifetime);
            return;
        }

        main.startLifetime = ModifyValue(main.startLifetime.constant, lifeTime, lifeTimeMode);
    }

    /// <summary>
    /// Always starts from the saved original, so repeated calls do not compound: an original of 2
    /// multiplied by 2 twice gives 4.
    /// </summary>
    private void ChangeVFXLifetime(VisualEffect vfx, float lifeTime,
        ValueModifyType lifeTimeMode)
    {
        // Check if VFX has lifetime property
        if (!vfx || !vfx.HasFloat("Lifetime")) return;

        // Store original lifetime if not already stored
        if (!_originalVFXLifeTimes.ContainsKey(vfx))
            _originalVFXLifeTimes[vfx] = vfx.GetFloat("Lifetime");

        var newLifetime = ModifyValue(_originalVFXLifeTimes[vfx], lifeTime, lifeTimeMode);
        vfx.SetFloat("Lifetime", newLifetime);
    }

    /// <summary>
    /// Example with original 1.5 and modifier 2: Fix gives 2, Multiply gives 3 and Add gives 3.5.
    /// Any other enum value throws.
    /// </summary>
    private static float ModifyValue(float original, float modifier, ValueModifyType modifyType)
    {
        return modifyType switch
        {
            ValueModifyType.Fix       => modifier,
            ValueModifyType.Multiply => original * modifier,
            ValueModifyType.Add       => original + modifier,
            _                               => throw new ArgumentOutOfRangeException(nameof(modifyType), modifyType, null)
        };
    }

    /// <summary>
    /// Each restored entry is removed, so the next ChangeLifeTime saves the value current at that
    /// time as the original.
    /// </summary>
    private void ResetLifeTime()
    {
        foreach (var ps in _particleSystems.Where(ps => ps))
        {
            if (_originalLifeTimes.TryGetValue(ps, out var value))
            {
                var main = ps.main;
                main.startLifetime = value;
                _originalLifeTimes.Remove(ps);
            }

            if (_originalCurves.TryGetValue(ps, out var curve))
            {
                var main = ps.main;
                main.startLifetime = curve;
                _originalCurves.Remove(ps);
            }
        }

        foreach (var vfx in _visualEffects.Where(vfx => vfx))
        {
            if (!_originalVFXLifeTimes.TryGetValue(vfx, out var value)) continue;

            vfx.SetFloat("Lifetime", value);
            _originalVFXLifeTimes.Remove(vfx);
        }
    }

    #endregion

    #region Color Modification

    public void ChangeColor(Color color, ValueModifyType colorMode = ValueModifyType.Fix)
    {
        foreach (var ps in overrideColorPS.Where(ps => ps)) ChangeParticleSystemColor(ps, color, colorMode);
        foreach (var vfx in _visualEffects.Where(vfx => vfx)) ChangeVFXColor(vfx, color, colorMode);
    }

    /// <summary>
    /// The constant start color is saved once. Gradient colors are rebuilt from the current
    /// gradient and constant colors from the current color, so repeated Multiply or Add calls
    /// compound.
    /// </summary>
    private void ChangeParticleSystemColor(ParticleSystem ps, Color color,
        ValueModifyType colorMode)
    {
        var main = ps.main;
        if (!_originalColors.ContainsKey(ps))
            _originalColors[ps] = main.startColor.color;

        main.startColor = main.startColor.mode == ParticleSystemGradientMode.Gradient
            ? GetChangedGradient(color, colorMode, main.startColor.gradient)
            : ModifyColor(main.startColor.color, color, colorMode);
    }

    /// <summary>
    /// The Vector4 components x, y, z and w hold red, green, blue and alpha. The new color is
    /// always computed from the saved original, so repeated calls do not compound.
    /// </summary>
    private void ChangeVFXColor(VisualEffect vfx, Color color, ValueModifyType colorMode)
    {
        if (!vfx || !vfx.HasVector4("Color")) return;

        // Store original color if not already stored
        if (!_originalVFXColors.ContainsKey(vfx))
        {
            var originalColor = vfx.GetVector4("Color");
            _originalVFXColors[vfx] = new Color(
                originalColor.x,
                originalColor.y,
                originalColor.z,
                originalColor.w
            );
        }

        // Create a new color by modifying the stored original color
        var newColor = ModifyColor(
            _originalVFXColors[vfx],
            color,
            colorMode
        );

        vfx.SetVector4("Color",
            new Vector4(
                newColor.r,
                newColor.g,
                newColor.b,
                newColor.a
            )
        );
    }

    /// <summary>
    /// Multiply works per channel and is unclamped, while Add clamps each channel to 0..1. Example:
    /// Add on (0.8, 0.2, 0, 1) and (0.5, 0.5, 0, 0.5) gives (1, 0.7, 0, 1).
    /// </summary>
    private static Color ModifyColor(Color original, Color modifier, ValueModifyType colorMode)
    {
        return colorMode switch
        {
            ValueModifyType.Fix       => modifier,
            ValueModifyType.Multiply => original * modifier,
            ValueModifyType.Add => new Color(
                Mathf.Clamp01(original.r + modifier.r),
                Mathf.Clamp01(original.g + modifier.g),
                Mathf.Clamp01(original.b + modifier.b),
                Mathf.Clamp01(original.a + modifier.a)),
            _ => throw new ArgumentOutOfRangeException(nameof(colorMode), colorMode, null)
        };
    }

    private void ResetColor()
    {
        ResetParticleSystemColors();
        ResetVFXColors();
    }

    /// <summary>
    /// Only systems in overrideColorPS are checked, because those are the only systems ChangeColor
    /// records.
    /// </summary>
    private void ResetParticleSystemColors()
    {
        foreach (var ps in overrideColorPS.Where(ps => ps))
        {
            if (!_originalColors.TryGetValue(ps, out var color)) continue;

            var main = ps.main;
            main.startColor = color;
            _originalColors.Remove(ps);
        }
    }

    private void ResetVFXColors()
    {
        foreach (var vfx in _visualEffects.Where(vfx => vfx))
        {
            if (!_originalVFXColors.TryGetValue(vfx, out var color)) continue;

            vfx.SetVector4("Color",
                new Vector4(
                    color.r,
                    color.g,
                    color.b,
                    color.a
                )
            );
            _originalVFXColors.Remove(vfx);
        }
    }

    #endregion

    #region VFX Property Management

    /// <summary>
    /// Reinit restarts each VFX simulation and clears its particles. Failures are logged per VFX so
    /// the rest still reset.
    /// </summary>
    private void ResetVFXProperties()
    {
        foreach (var vfx in _visualEffects.Where(vfx => vfx))
            try
            {
                vfx.Reinit();
            }
            catch (Exception ex)
            {
                Debug.LogError($"[Effect] Error reinitializing VFX: {ex.Message}");
            }
    }

    #endregion

    #region Utility Methods

    /// <summary>
    /// A curve with no AnimationCurve is returned unchanged. Each key keeps its time and gets a
    /// modified value; the two-argument Keyframe constructor sets both tangents to zero, so the
    /// curve is flat at every key.
    /// </summary>
    private static ParticleSystem.MinMaxCurve GetChangedCurve(float factor,
        ValueModifyType curveMode, ParticleSystem.MinMaxCurve curve)
    {
        if (curve.curve == null) return curve;

        var keys = curve.curve.keys;
        for (var i = 0; i < keys.Length; i++)
        {
            var key = keys[i];
            var newValue = ModifyValue(key.value, factor, curveMode);
            keys[i] = new Keyframe(key.time, newValue);
        }

        curve.curve.keys = keys;
        return curve;
    }

    /// <summary>
    /// Color keys are rebuilt with the same times, and the alpha keys are kept. A gradient takes
    /// its alpha only from its alpha keys, so the alpha of each modified color has no effect.
    /// </summary>
    private static ParticleSystem.MinMaxGradient GetChangedGradient(Color color,
        ValueModifyType colorMode, Gradient currentGradient)
    {
        var colors = new GradientColorKey[currentGradient.colorKeys.Length];

        for (var i = 0; i < currentGradient.colorKeys.Length; i++)
        {
            var newColor = ModifyColor(currentGradient.colorKeys[i].color, color, colorMode);
            colors[i] = new GradientColorKey(newColor, currentGradient.colorKeys[i].time);
        }

        var newGradient = new Gradient();
        newGradient.SetKeys(colors, currentGradient.alphaKeys);

        return new ParticleSystem.MinMaxGradient(newGradient);
    }

    /// <summary>
    /// Empty hook for subclasses, called by SetTarget after Target and the offset are set.
    /// </summary>
    protected virtual void OnTargetChanged(Transform target)
    {
    }

    #endregion
}
