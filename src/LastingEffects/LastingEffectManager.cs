/*
 * Keeps a per-scene registry of lasting effects keyed by instance id and mirrors it from the
 * server to clients over Mirror. The server registers an effect and broadcasts its data id,
 * caster, duration, parameters and instance id. Each client rebuilds an object of the matching
 * effect class and stores it under the same id, so later add, remove and freezing-stack messages
 * can name the effect by id alone. Holder changes are applied on the server first and then
 * replayed only on clients that are not also the server. Negative effects that hit an immune
 * creature can raise a throttled immunity text.
 */
using CyvaVan.Data;
using System;
using System.Collections.Generic;
using Cysharp.Threading.Tasks;
using Data;
using GameManagers;
using Mirror;
using TickHandlers;
using UnityEngine;
using Time = UnityEngine.Time;

namespace LastingEffects
{
    [SingletonLifeTime(LifeTime.Scene)]
    public class LastingEffectManager : NetworkSingleton<LastingEffectManager>
    {
        /// <summary>
        /// Instance id to effect, filled on the server by Create and on clients by RpcCreate;
        /// Dictionary.Add throws if an id is added twice.
        /// </summary>
        private readonly Dictionary<uint, LastingEffect> _lastingEffects = new();

        /// <summary>
        /// Per entity and status, the Time.time at which that status last showed immunity text.
        /// </summary>
        private readonly Dictionary<Entity, Dictionary<StatusEffect, float>> _immuneTextTimers = new();
        /// <summary>
        /// Per entity, the Time.time of the last immunity text for any status.
        /// </summary>
        private readonly Dictionary<Entity, float> _lastAnyImmuneTextTime = new();
        private readonly HashSet<Entity> _textEntities = new();
        private const float SameEffectCooldown = 1f;
        private const float DifferentEffectCooldown = 1f;


        /// <summary>
        /// Starts at 1, so the counter never hands out 0, which GetNextId returns when no server is
        /// active.
        /// </summary>
        private uint _nextId = 1;

        /// <summary>
        /// Payload for RpcCreate; the effect travels as its data Id string, and clients look it up
        /// in Database.
        /// </summary>
        private struct LastingEffectData
        {
            public string EffectId;
            public Entity Caster;
            public float Duration;
            public float[] Parameters;
            public uint InstanceId;
        }


        [ServerCallback]
        public void Create(LastingEffect effect, float[] parameters)
        {
            if (!NetworkServer.active)
                return;

            // RpcCreate skips ids already registered, which keeps a host from adding this id a
            // second time.
            RpcCreate(new LastingEffectData()
            {
                EffectId = effect.Data.Id,
                Caster = effect.Caster,
                Duration = effect.Duration,
                Parameters = parameters,
                InstanceId = effect.Id
            });
            _lastingEffects.Add(effect.Id, effect);
        }

        [Client]
        private void Create(Data.StatusEffect data, Entity caster, float duration, float[] parameters,
            uint instanceId)
        {
            if (!NetworkClient.active)
            {
                Debug.LogWarning($"[Client] {"function 'System.Void LastingEffects.LastingEffectManager::Create(Data.StatusEffect,Entity,System.Single,System.Single[],System.UInt32)'"} called when client was not active");
                return;
            }
            // The class is found by name: an EnglishName of "Slow" resolves to
            // LastingEffects.SlowEffect. It needs a parameterless constructor, and an unknown name
            // throws.
            var obj = (LastingEffect)Activator.CreateInstance(Type.GetType($"LastingEffects.{data.EnglishName}Effect") ?? throw new Exception($"Cannot find lasting effect {data.EnglishName}"));
            obj.SetParameters(data, caster, duration, parameters, instanceId, DamageType.None);
            _lastingEffects.Add(obj.Id, obj);
        }

        [ClientRpc]
        private void RpcCreate(LastingEffectData data)
        {
            // Guards against a duplicate key on a host, where the server has already registered
            // this id.
            if (_lastingEffects.ContainsKey(data.InstanceId))
                return;

            Create(Database.Search<Data.StatusEffect>(data.EffectId), data.Caster,
                data.Duration, data.Parameters, data.InstanceId);
        }

        [ServerCallback]
        public void AddToHolder(LastingEffectHolder holder, LastingEffect effect)
        {
            if (!NetworkServer.active)
                return;

            // Only negative statuses can raise immunity text; the immunity check below blocks any
            // status.
            if (StatusEffect.Negative.HasFlagNonAlloc(effect.Data.StatusEffectEnum))
            {
                CheckImmune(holder, effect.Data.StatusEffectEnum);
            }
            
            // An immune entity gets neither the local add nor the RPC.
            if (holder.Entity.ImmuneStatusEffect.HasFlagNonAlloc(effect.Data.StatusEffectEnum))
            {
                return;
            }
            
            holder.Entity.LastingEffectHolder.AddLocal(effect);
            RpcAddToHolder(holder.Entity, effect.Id);
        }

        [ServerCallback]
        private void CheckImmune(LastingEffectHolder holder, StatusEffect statusEffectEnum)
        {
            if (!NetworkServer.active)
                return;
            
            // Text appears only when the entity is actually immune to this status and is a
            // creature.
            if (!holder.Entity.ImmuneStatusEffect.HasFlagNonAlloc(statusEffectEnum))
                return;

            if (!EntityType.Creature.HasFlagNonAlloc(holder.Entity.EntityType))
                return;

            var currentTime = Time.time;
            var entity = holder.Entity;
            
            if(!_immuneTextTimers.ContainsKey(entity))
            {
                _immuneTextTimers[entity] = new Dictionary<StatusEffect, float>();
                // A start of 0 lets the first text through once Time.time reaches 1 second.
                _lastAnyImmuneTextTime[entity] = 0f;
            }
            
            // Example: a text for one status at t=10.0 blocks that status until t=11.0.
            if(_immuneTextTimers[entity].TryGetValue(statusEffectEnum, out var lastSameEffectTime) && 
                currentTime - lastSameEffectTime < SameEffectCooldown)
                return;
                
            // The same shared timer also blocks every other status: a different one at t=10.5 is
            // skipped, but at t=11.2 it is shown.
            if(currentTime - _lastAnyImmuneTextTime[entity] < DifferentEffectCooldown)
                return;
            
            _immuneTextTimers[entity][statusEffectEnum] = currentTime;
            _lastAnyImmuneTextTime[entity] = currentTime;
            
            NPCTextManager.Instance.CreateNPCText(entity.CenterPos, new StatusImmuneString() { StatusEffect = statusEffectEnum });
            // Runs detached; it clears this entry after the cooldown.
            CleanupImmuneTimers(entity, statusEffectEnum).Forget();
        }
        
        private async UniTaskVoid CleanupImmuneTimers(Entity entity, StatusEffect statusEffect)
        {
            // Waits 1.1 seconds, slightly longer than the cooldown, so the entry has already
            // expired.
            await UniTask.Delay(TimeSpan.FromSeconds(SameEffectCooldown * 1.1f));
            
            if (entity == null || !_immuneTextTimers.ContainsKey(entity))
                return;
            
            if(_immuneTextTimers[entity].ContainsKey(statusEffect))
            {
                _immuneTextTimers[entity].Remove(statusEffect);
                // When an entity's last status entry goes, its shared timer is dropped as well,
                // and the next text only has to pass the 1 second start check again.
                if(_immuneTextTimers[entity].Count == 0)
                {
                    _immuneTextTimers.Remove(entity);
                    _lastAnyImmuneTextTime.Remove(entity);
                }
            }
        }

        [ClientRpc]
        private void RpcAddToHolder(LivingEntity entity, uint instanceId)
        {
            if (entity == null)
                return;

            if (!_lastingEffects.TryGetValue(instanceId, out var effect)) 
                return;
            // On a host the server path has already run AddLocal for this effect.
            if (NetworkServer.active)
                return;

            entity.LastingEffectHolder.AddLocal(effect);
        }

        [ServerCallback]
        public void RemoveFromHolder(LastingEffectHolder holder, LastingEffect effect)
        {
            if (!NetworkServer.active)
                return;

            // Null arguments are ignored, and no RPC is sent.
            if (holder == null || effect == null)
                return;

            holder.Entity.LastingEffectHolder.RemoveLocal(effect);
            RpcRemoveFromHolder(holder.Entity, effect.Id);
        }

        [ClientRpc]
        private void RpcRemoveFromHolder(LivingEntity entity, uint instanceId)
        {
            // A host has already removed the effect on the server side.
            if (NetworkServer.active)
                return;
            if (!_lastingEffects.ContainsKey(instanceId))
                return;

            if (entity == null)
                return;

            var effect = _lastingEffects[instanceId];
            entity.LastingEffectHolder.RemoveLocal(effect);
        }

        [ServerCallback]
        public uint GetNextId()
        {
            if (!NetworkServer.active)
                return default;

            // Post-increment: the first call returns 1, the next 2, and so on.
            return _nextId++;
        }

        [Command(requiresAuthority = false)]
        public void AddBurnLastingEffect(LivingEntity livingEntity, Entity attacker, float duration, float damage, NetworkConnectionToClient sender = null)
        {
            // Any client may call this; a client may only burn its own player.
            if (sender != NetworkServer.localConnection && (livingEntity == null || livingEntity.connectionToClient != sender))
                return;
            // A null target passes only for the server's local connection; the effect is still
            // built but never added.
            var burnEffect = new BurnStackEffect(attacker, duration: duration);
            if (livingEntity != null)
            {
                livingEntity.LastingEffectHolder.Add(burnEffect);
            }
        }

        [Command(requiresAuthority = false)]
        public void AddSlowLastingEffect(LivingEntity livingEntity, Entity attacker, float duration, float slowRate, NetworkConnectionToClient sender = null)
        {
            // Any client may call this; a client may only slow its own player.
            if (sender != NetworkServer.localConnection && (livingEntity == null || livingEntity.connectionToClient != sender))
                return;
            // Same rule as the burn command: the effect is added only to a non-null target.
            var slowEffect = new SlowEffect(attacker, duration, slowRate);
            if (livingEntity != null)
            {
                livingEntity.LastingEffectHolder.Add(slowEffect);
            }
        }

        [ClientRpc]
        public void RpcSyncFreezingStack(uint effectId, float stack)
        {
            // The server keeps the authoritative stack and only non-host clients copy it.
            if (NetworkServer.active)
                return;

            if (!_lastingEffects.TryGetValue(effectId, out var effect))
                return;
            if (effect is not FreezingEffect freezingEffect)
                return;

            // Effects that are not FreezingEffect are ignored above, so only freezing stacks are
            // written here.
            freezingEffect.CurrentStack.Value = stack;
        }
    }
}
