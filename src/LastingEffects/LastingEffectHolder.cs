/*
 * Keeps the lasting effects on one living entity and runs their lifetimes. A per-frame tick counts
 * each effect's TimeLeft down and removes expired effects, through Remove when a server is active
 * and RemoveLocal otherwise. Add, AddForDay and AddForCombat check the entity and the effect on
 * the server and then pass the effect to LastingEffectManager. Within this class only AddLocal and
 * RemoveLocal change Effects, run the effect's apply and remove hooks and raise the added and
 * removed notifications. Day- and combat-bound effects also keep a counter that drops on each day
 * end or combat end, and each handler is subscribed only while such counters exist.
 */
using System;
using System.Collections.Generic;
using Cysharp.Threading.Tasks;
using InGameEvent.LivingEntity;
using InGameEvent.UnderworldEvent;
using Mirror;
using UnityEngine;
using UnityEngine.Pool;
using UnityEngine.SceneManagement;
using ZLinq;

namespace LastingEffects
{
    public partial class LastingEffectHolder
    {
        /// <summary>
        /// Can hold several instances with the same Data.Id, up to Data.MaxStack (see AddLocal);
        /// list order matters because GetEffect and the stack merge take the first match.
        /// </summary>
        public List<LastingEffect> Effects { get; } = new();
        public EventPreProcessor<LastingEffect> OnClientLastingEffectAddedEvent { get; } = new();
        /// <summary>
        /// Each holder registers a per-frame update and a scene-unload handler for its entity's
        /// lifetime: it runs ClearLocal on every unloaded scene, and both end when the entity is
        /// destroyed.
        /// </summary>
        public LastingEffectHolder(LivingEntity entity)
        {
            Entity = entity;
            Helpers.UpdateEventHelper.Create(OnUpdate, PlayerLoopTiming.Update, entity.destroyCancellationToken);
            UnityEngine.Events.UnityAction<Scene> onSceneUnloaded = (_) =>
            {
                ClearLocal();
            };
            SceneManager.sceneUnloaded += onSceneUnloaded;
            entity.destroyCancellationToken.Register(() => SceneManager.sceneUnloaded -= onSceneUnloaded);
        }

        public LivingEntity Entity { get; private set; }

        /// <summary>
        /// True as soon as any held effect is Negative; false when Effects is empty.
        /// </summary>
        public bool HasDebuff
        {
            get
            {
                for (int i = 0; i < Effects.Count; i++)
                {
                    if (Effects[i].Data.StatusEffectType == Data.StatusEffectType.Negative)
                    {
                        return true;
                    }
                }

                return false;
            }
        }

        public event Action<LastingEffect> OnClientLastingEffectAdded;
        public event Action<LastingEffect> OnClientLastingEffectRemoved;

        /// <summary>
        /// Scratch list that OnUpdate and RemoveDebuffs fill before removing anything, because
        /// RemoveLocal calls Effects.Remove and changing the list inside a foreach over it would
        /// throw.
        /// </summary>
        private readonly List<LastingEffect> _tempEffects = new();
        /// <summary>
        /// Add runs this on each incoming effect and then drops the effect if IsProcessable is
        /// false afterwards; AddForDay and AddForCombat do not run it.
        /// </summary>
        public readonly EventPreProcessor<LastingEffect> LastingEffectPreProcessor = new();

        /// <summary>
        /// Set by OnEnable and OnDisable; while false, OnUpdate returns at once, so every TimeLeft
        /// stays frozen.
        /// </summary>
        private bool _isEnabled = true;
        /// <summary>
        /// Maps an effect to the days it has left; OnDayEndHandler lowers each count by one.
        /// </summary>
        private Dictionary<LastingEffect, int> _dayBasedEffects = new();
        private readonly Dictionary<LastingEffect, int> _combatBasedEffects = new();
        /// <summary>
        /// Scratch list shared by the day-end and combat-end handlers for effects whose count has
        /// run out.
        /// </summary>
        private readonly List<LastingEffect> _dayEffectsToRemove = new();
        /// <summary>
        /// These flags keep each handler subscribed at most once, however many counted effects are
        /// added.
        /// </summary>
        private bool _isDayEndHandlerSubscribed = false;
        private bool _isCombatEndHandlerSubscribed = false;

        private void OnUpdate()
        {
            if (!_isEnabled)
            {
                return;
            }

            _tempEffects.Clear();
            foreach (var effect in Effects)
            {
                // Example: TimeLeft 0.05 and deltaTime 0.1 give -0.05, so the effect is collected
                // this frame.
                effect.TimeLeft -= Time.deltaTime;

                if (effect.TimeLeft <= 0)
                {
                    _tempEffects.Add(effect);
                }
            }

            foreach (var effect in _tempEffects)
            {
                // On the server, removal goes through Remove so the counters and the manager stay
                // in step; a client drops the effect directly.
                if (NetworkServer.active)
                {
                    Remove(effect);
                }
                else
                {
                    RemoveLocal(effect);
                }
            }
        }

        //! 서버만 호출 가능합니다.
        [ServerCallback]
        public void Add(LastingEffect effect)
        {
            // Returns early when no server is active, so a call on a pure client does nothing.
            if (!NetworkServer.active)
            {
                return;
            }

            // Dead or not yet initialized entities receive no effect.
            if (Entity.IsDead || !Entity.IsInitialized)
            {
                return;
            }

            LastingEffectPreProcessor.Process(effect);

            if (!effect.IsProcessable)
            {
                return;
            }

            if (effect.IsCanApplyTo(this))
            {
                NetworkSingleton<LastingEffectManager>.Instance.AddToHolder(this, effect);
            }
        }

        [ClientRpc]
        public void RpcSyncFreezingStack(float value)
        {
            // Applies the value to the first FreezingEffect found; if the entity holds none, the
            // value is dropped.
            var freezingEffect = Entity.LastingEffectHolder.GetEffect<FreezingEffect>();
            if (freezingEffect != null)
                freezingEffect.CurrentStack.Value = value;
        }

        //! 서버만 호출 가능합니다.
        [ServerCallback]
        public void AddForDay(LastingEffect effect, int days)
        {
            if (!NetworkServer.active)
            {
                return;
            }

            if (Entity.IsDead || !Entity.IsInitialized)
            {
                return;
            }

            if (effect.IsCanApplyTo(this))
            {
                NetworkSingleton<LastingEffectManager>.Instance.AddToHolder(this, effect);

                // Adding an instance that is already tracked resets its count rather than adding
                // to it: 3 days left and AddForDay(effect, 2) leave 2.
                if (_dayBasedEffects.ContainsKey(effect))
                {
                    _dayBasedEffects[effect] = days;
                }
                else
                {
                    _dayBasedEffects.Add(effect, days);

                    // If DayCycleManager does not exist yet, the flag stays false, so the next
                    // newly tracked effect tries to subscribe again.
                    if (!_isDayEndHandlerSubscribed && NetworkSingleton<DayCycleManager>.IsExist)
                    {
                        NetworkSingleton<DayCycleManager>.Instance.OnDayEnd += OnDayEndHandler;
                        _isDayEndHandlerSubscribed = true;
                    }
                }
            }
        }

        /// <summary>
        /// Tracks counts in _combatBasedEffects, apart from the day-based ones, so each count goes
        /// down only on its own event.
        /// </summary>
        [ServerCallback]
        public void AddForCombat(LastingEffect effect, int floors)
        {
            if (!NetworkServer.active)
            {
                return;
            }

            if (Entity.IsDead || !Entity.IsInitialized)
            {
                return;
            }

            if (effect.IsCanApplyTo(this))
            {
                NetworkSingleton<LastingEffectManager>.Instance.AddToHolder(this, effect);

                if (_combatBasedEffects.ContainsKey(effect))
                {
                    // Same reset rule as the day count: the new floors value replaces the
                    // remaining one.
                    _combatBasedEffects[effect] = floors;
                }
                else
                {
                    _combatBasedEffects.Add(effect, floors);

                    if (!_isCombatEndHandlerSubscribed)
                    {
                        GameEvent.Subscribe<OnCombatEndEvent>(OnCombatEndHandler);
                        _isCombatEndHandlerSubscribed = true;
                    }
                }
            }
        }

        private void OnDayEndHandler(int currentDay)
        {
            if (!NetworkServer.active)
            {
                return;
            }

            // While WaveManager reports IsEndOfDay, a day end changes no counts.
            if (NetworkSingleton<WaveManager>.Instance.IsEndOfDay)
            {
                return;
            }

            _dayEffectsToRemove.Clear();

            // The copy lets the loop write new counts into _dayBasedEffects without enumerating
            // the dictionary it is changing.
            foreach (var kvp in new List<KeyValuePair<LastingEffect, int>>(_dayBasedEffects))
            {
                // Example: 1 day left becomes 0 and the effect is removed; 3 days left become 2
                // and are stored.
                var remainingDays = kvp.Value - 1;

                if (remainingDays <= 0)
                {
                    _dayEffectsToRemove.Add(kvp.Key);
                }
                else
                {
                    _dayBasedEffects[kvp.Key] = remainingDays;
                }
            }

            foreach (var effect in _dayEffectsToRemove)
            {
                // The entry leaves the dictionary before Remove, so Remove's own day-based branch
                // finds nothing, and the unsubscribe is left to the count check below.
                _dayBasedEffects.Remove(effect);
                Remove(effect);
            }

            // Once no day-based effect remains, the handler unsubscribes so later day ends cost
            // nothing.
            if (_dayBasedEffects.Count == 0)
            {
                if (NetworkSingleton<DayCycleManager>.IsExist)
                {
                    NetworkSingleton<DayCycleManager>.Instance.OnDayEnd -= OnDayEndHandler;
                    _isDayEndHandlerSubscribed = false;
                }
            }
        }

        private void OnCombatEndHandler(OnCombatEndEvent e)
        {
            if (!NetworkServer.active)
            {
                return;
            }

            _dayEffectsToRemove.Clear();

            // Same countdown as the day handler, applied to floors: 2 left become 1 and are
            // stored, 1 left becomes 0 and the effect is removed.
            foreach (var kvp in new List<KeyValuePair<LastingEffect, int>>(_combatBasedEffects))
            {
                var remainingFloors = kvp.Value - 1;

                if (remainingFloors <= 0)
                {
                    _dayEffectsToRemove.Add(kvp.Key);
                }
                else
                {
                    _combatBasedEffects[kvp.Key] = remainingFloors;
                }
            }

            foreach (var effect in _dayEffectsToRemove)
            {
                // Remove deletes the entry from _combatBasedEffects, which is what lets the count
                // check below reach zero.
                Remove(effect);
            }

            if (_combatBasedEffects.Count == 0)
            {
                GameEvent.Unsubscribe<OnCombatEndEvent>(OnCombatEndHandler);
                _isCombatEndHandlerSubscribed = false;
            }
        }

        public bool Contains(LastingEffect effect)
        {
            // Goes by List.Contains and the type's equality, not by Data.Id; ContainsEffectById
            // matches by Id instead.
            return Effects.Contains(effect);
        }

        public bool ContainsEffectById(LastingEffect effect)
        {
            // Matches any held instance with the same Data.Id, so a different instance of the same
            // kind also counts.
            var effectId = effect.Data.Id;

            for (int i = 0; i < Effects.Count; i++)
            {
                if (Effects[i].Data.Id == effectId)
                {
                    return true;
                }
            }

            return false;
        }

        public bool ContainsEffectById(string id)
        {
            for (int i = 0; i < Effects.Count; i++)
            {
                if (Effects[i].Data.Id == id)
                {
                    return true;
                }
            }

            return false;
        }

        //! 클라이언트에서도 호출 가능합니다. Heal, Damage, OnAttack, ReceiveAttack을 최초 적용하는 경우를 제외하고는 원격호출을 지양해주시길 바랍니다.
        public void AddLocal(LastingEffect effect)
        {
            if (Entity.IsDead || !Entity.IsInitialized)
            {
                return;
            }

            // Skips effects whose StatusEffectEnum is among the entity's immunity flags.
            if (Entity.ImmuneStatusEffect.HasFlagNonAlloc(effect.Data.StatusEffectEnum))
            {
                return;
            }

            // The pooled list goes back to ListPool when the method returns.
            using var _ = ListPool<LastingEffect>.Get(out var effectList);

            foreach (var e in Effects)
            {
                if (e.Data.Id == effect.Data.Id)
                {
                    effectList.Add(e);
                }
            }

            // With the stack full, the new instance is not stored; it is merged into the first
            // held instance with the same Id, and the events then fire with that held instance.
            if (effectList.Count >= effect.Data.MaxStack)
            {
                var existingEffect = effectList.First();

                // Each parameter keeps the larger value: held [5, 2] and incoming [3, 4] become
                // [5, 4].
                if (effect.Parameters.Length != 0 && existingEffect.Parameters.Length != 0)
                {
                    for (int i = 0; i < effect.Parameters.Length; i++)
                    {
                        existingEffect.Parameters[i] = Mathf.Max(existingEffect.Parameters[i], effect.Parameters[i]);
                    }
                }

                existingEffect.Duration = Mathf.Max(existingEffect.Duration, effect.Duration);
                // The 0.1 floor means a merge never leaves TimeLeft at or below zero, which
                // OnUpdate would remove on its next tick.
                existingEffect.TimeLeft = Mathf.Max(Mathf.Max(existingEffect.TimeLeft, effect.TimeLeft), 0.1f);

                existingEffect.UpdateEffect();
                OnClientLastingEffectAdded?.Invoke(existingEffect);
                GameEvent.Invoke(new LastingEffectAddedEvent()
                {
                    Caster = effect.Caster as LivingEntity,
                    Target = Entity,
                    LastingEffect = existingEffect,
                });

                GlobalEvent.ApplyLastingEffectEvent(Entity, existingEffect);
            }
            else
            {
                // Holder is set before the hooks run, and RemoveLocal later checks it to accept
                // only effects owned by this holder.
                effect.Holder = this;
                Effects.Add(effect);

                if (NetworkServer.active)
                {
                    // Server-only work goes in OnCmdApply, while OnRpcApply runs on every peer;
                    // RemoveLocal, OnEnable and OnDisable follow the same split.
                    effect.OnCmdApply();
                }

                effect.OnRpcApply();
                OnClientLastingEffectAdded?.Invoke(effect);
                GameEvent.Invoke(new LastingEffectAddedEvent()
                {
                    Caster = effect.Caster as LivingEntity,
                    Target = Entity,
                    LastingEffect = effect,
                });

                GlobalEvent.ApplyLastingEffectEvent(Entity, effect);
            }
        }

        /// <summary>
        /// Clears the effect's counters and hands removal to LastingEffectManager; a null effect is
        /// ignored, and without a manager only the counters are cleared.
        /// </summary>
        public void Remove(LastingEffect effect)
        {
            if (effect == null)
            {
                return;
            }

            _combatBasedEffects.Remove(effect);

            if (_dayBasedEffects.Remove(effect))
            {
                // When the last day-based effect goes, the day-end handler is unsubscribed here as
                // well.
                if (_dayBasedEffects.Count == 0)
                {
                    if (NetworkSingleton<DayCycleManager>.IsExist)
                    {
                        NetworkSingleton<DayCycleManager>.Instance.OnDayEnd -= OnDayEndHandler;
                        _isDayEndHandlerSubscribed = false;
                    }
                }
            }

            if (NetworkSingleton<LastingEffectManager>.IsExist)
            {
                NetworkSingleton<LastingEffectManager>.Instance.RemoveFromHolder(this, effect);
            }
        }

        //! 클라이언트에서도 호출 가능합니다. Heal, Damage, OnAttack, ReceiveAttack을 최초 적용하는 경우를 제외하고는 원격호출을 지양해주시길 바랍니다.
        public void RemoveLocal(LastingEffect effect)
        {
            // Effects that are not held, or are held by another holder, are ignored.
            if (effect.Holder == null)
            {
                return;
            }

            if (effect.Holder != this)
            {
                return;
            }

            Effects.Remove(effect);

            if (NetworkServer.active)
            {
                effect.OnCmdRemove();
            }

            effect.OnRpcRemove();
            // Holder is cleared only after the remove hooks, so they can still reach it, and a
            // second RemoveLocal of the same effect then returns at the null check.
            effect.Holder = null;

            OnClientLastingEffectRemoved?.Invoke(effect);

            GlobalEvent.RemoveLastingEffectEvent(Entity, effect);
        }

        /// <summary>
        /// Collects every Negative effect first, then removes each through Remove, so on the server
        /// the manager and counters are involved.
        /// </summary>
        public void RemoveDebuffs()
        {
            _tempEffects.Clear();

            foreach (var effect in Effects.AsValueEnumerable())
            {
                if (effect.Data.StatusEffectType == Data.StatusEffectType.Negative)
                {
                    _tempEffects.Add(effect);
                }
            }

            foreach (var effect in _tempEffects)
            {
                Remove(effect);
            }
        }

        /// <summary>
        /// Resumes the timers and lets every held effect run its enable hooks, server-only part
        /// first.
        /// </summary>
        public void OnEnable()
        {
            _isEnabled = true;

            foreach (var effect in Effects)
            {
                if (NetworkServer.active)
                {
                    effect.OnCmdEnable();
                }

                effect.OnRpcEnable();
            }
        }

        public void OnDisable()
        {
            _isEnabled = false;

            foreach (var effect in Effects)
            {
                if (NetworkServer.active)
                {
                    effect.OnCmdDisable();
                }

                effect.OnRpcDisable();
            }
        }

        /// <summary>
        /// The counters are cleared before the removals, so Remove's per-effect unsubscribe branch
        /// does not run for each effect.
        /// </summary>
        public void Clear()
        {
            _dayBasedEffects.Clear();
            _combatBasedEffects.Clear();
            // Unsubscribes whenever the manager exists, whatever the flag says; removing a handler
            // that was never added is a no-op for a C# event.
            if (NetworkSingleton<DayCycleManager>.IsExist)
            {
                NetworkSingleton<DayCycleManager>.Instance.OnDayEnd -= OnDayEndHandler;
                _isDayEndHandlerSubscribed = false;
            }

            if (_isCombatEndHandlerSubscribed)
            {
                GameEvent.Unsubscribe<OnCombatEndEvent>(OnCombatEndHandler);
                _isCombatEndHandlerSubscribed = false;
            }

            // ToArray takes a snapshot because the removals can shrink Effects during the loop.
            foreach (var effect in Effects.ToArray())
            {
                Remove(effect);
            }
        }

        /// <summary>
        /// Same as Clear, except each effect goes through RemoveLocal, without the manager; the
        /// scene-unload handler calls this.
        /// </summary>
        public void ClearLocal()
        {
            _dayBasedEffects.Clear();
            _combatBasedEffects.Clear();
            if (NetworkSingleton<DayCycleManager>.IsExist)
            {
                NetworkSingleton<DayCycleManager>.Instance.OnDayEnd -= OnDayEndHandler;
                _isDayEndHandlerSubscribed = false;
            }

            if (_isCombatEndHandlerSubscribed)
            {
                GameEvent.Unsubscribe<OnCombatEndEvent>(OnCombatEndHandler);
                _isCombatEndHandlerSubscribed = false;
            }

            foreach (var effect in Effects.ToArray())
            {
                RemoveLocal(effect);
            }
        }

        public bool HasEffect<T>()
        {
            // T is not constrained to LastingEffect, so an interface type also works here.
            for (int i = 0; i < Effects.Count; i++)
            {
                if (Effects[i] is T)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Returns the first match in list order, or null when none is held.
        /// </summary>
        public T GetEffect<T>() where T : LastingEffect
        {
            for (int i = 0; i < Effects.Count; i++)
            {
                if (Effects[i] is T effect)
                {
                    return effect;
                }
            }

            return null;
        }

        public List<T> GetEffects<T>() where T : LastingEffect
        {
            // Returns a new list on every call, so callers may change it without affecting
            // Effects.
            var effects = new List<T>();

            for (int i = 0; i < Effects.Count; i++)
            {
                if (Effects[i] is T effect)
                {
                    effects.Add(effect);
                }
            }

            return effects;
        }

        public int CountEffects<T>()
        {
            var count = 0;

            for (int i = 0; i < Effects.Count; i++)
            {
                if (Effects[i] is T)
                {
                    count++;
                }
            }

            return count;
        }
    }
}
