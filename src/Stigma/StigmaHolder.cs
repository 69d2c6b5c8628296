/*
 * Keeps the scene's set of applied stigmas and runs their lifecycle across server and clients. The
 * server spawns a StigmaInitializer and has it add the stigma component for a type, given either
 * by id or by generic argument. It then applies the stigma locally and sends an RPC, so each
 * remote client applies it once its own initializer catches up. Removal follows the same
 * server-then-RPC path. The class also draws weighted random stigma ids from per-day percent
 * tables.
 */
using System;
using System.Collections.Generic;
using Cysharp.Threading.Tasks;
using Data.Stigma;
using CyvaVan.Data;
using Mirror;
using UnityEngine;
using System.Linq;

namespace Stigma
{
    [SingletonLifeTime(LifeTime.Scene)]
    public class StigmaHolder : NetworkSingleton<StigmaHolder>
    {
        /// <summary>
        /// Raised on each peer after a stigma's Apply has run and the stigma is in the set.
        /// </summary>
        public event Action<Stigma> OnStigmaAppliedEvent;
        /// <summary>
        /// Raised after a stigma's Remove has run and it has left the set, one frame before its
        /// object is destroyed.
        /// </summary>
        public event Action<Stigma> OnStigmaRemovedEvent;

        /// <summary>
        /// Filled separately on the server and on each client, so every query here reflects the
        /// local peer.
        /// </summary>
        private readonly HashSet<Stigma> _appliedStigmas = new();

        [SerializeField]
        private StigmaInitializer stigmaPrefab;

        protected override void OnDestroy()
        {
            // On a client RemoveStigma returns at once, so there the set is emptied only by the
            // Clear below, and no stigma's Remove is called.
            RemoveAllStigmas();
            base.OnDestroy();
        }

        public void RemoveAllStigmas()
        {
            // Iterates a copy because each removal drops the stigma from the set before its first
            // await, which would otherwise change the set mid-loop.
            foreach (var stigma in _appliedStigmas.ToArray())
            {
                // Skips stigmas whose Unity object is already destroyed, since those compare equal
                // to null.
                if (stigma != null)
                {
                    RemoveStigma(stigma);
                }
            }

            _appliedStigmas.Clear();
        }

        protected override void Awake()
        {
            base.Awake();
            // Maps each data id to a class by stripping the prefix, so Stigma_BreadSpawn resolves
            // to Stigma.Implementation.BreadSpawn. An id with no matching class is logged and left
            // unmapped, and ApplyNewStigma(string) then rejects it.
            foreach (var stigma in Database.GetAll<Data.Stigma.Stigma>())
            {
                var behaviourId = stigma.Id.Replace("Stigma_", string.Empty);
                var type = Type.GetType($"Stigma.Implementation.{behaviourId}");
                if (type == null)
                {
                    Debug.LogError($"Stigma behavior type '{behaviourId}' not found.");
                    continue;
                }

                _stigmaTypeById[stigma.Id] = type;
            }
        }

        [ServerCallback]
        public void ApplyNewStigma<T>() where T : Stigma, new()
        {
            if (!NetworkServer.active)
            {
                return;
            }

            var type = typeof(T);

            ApplyNewStigma(type);
        }

        /// <summary>
        /// This overload has no server check of its own; the other overloads check before calling
        /// it. Spawning comes before initializing because InitializeStigma sends target RPCs for
        /// this object. If the initializer was already used, it returns null and the object is torn
        /// down.
        /// </summary>
        public void ApplyNewStigma(Type type)
        {
            var stigmaInitializer = Instantiate(stigmaPrefab);

            NetworkServer.Spawn(stigmaInitializer.gameObject);
            var stigma = stigmaInitializer.InitializeStigma(type);
            if (stigma == null)
            {
                NetworkServer.Destroy(stigmaInitializer.gameObject);
                Destroy(stigmaInitializer.gameObject);
                return;
            }

            StatisticCollector.Collect("stigmaAdded", new { stigmaId = stigma.Data.Id, stigmaName = stigma.Data.Id });

            // The server applies its own copy here and the RPC covers the other clients; both
            // paths wait until the initializer holds its stigma.
            InternalApplyStigmaAsync(stigmaInitializer).Forget();
            RpcApplyStigma(stigmaInitializer);
        }

        [ServerCallback]
        public void ApplyNewStigma(string id)
        {
            if (!NetworkServer.active)
            {
                return;
            }

            if (!_stigmaTypeById.TryGetValue(id, out var type))
            {
                Debug.LogError($"Stigma ID '{id}' not found.");
                return;
            }

            ApplyNewStigma(type);
        }

        [ClientRpc]
        private void RpcApplyStigma(StigmaInitializer stigmaInitializer)
        {
            // A host has already applied the stigma through the server path, so it skips the RPC
            // and avoids applying twice.
            if (NetworkServer.active)
            {
                return;
            }

            InternalApplyStigmaAsync(stigmaInitializer).Forget();
        }

        private async UniTask InternalApplyStigmaAsync(StigmaInitializer stigmaInitializer)
        {
            if (stigmaInitializer == null)
            {
                Debug.LogError("StigmaInitializer is null");
                return;
            }

            // On a remote client the component is added by a later target RPC, so this can wait
            // several frames.
            await stigmaInitializer.WaitForInitialized();

            _appliedStigmas.Add(stigmaInitializer.Stigma);
            stigmaInitializer.Stigma.Apply();

            OnStigmaAppliedEvent?.Invoke(stigmaInitializer.Stigma);
        }

        [ServerCallback]
        public void RemoveStigma<T>() where T : Stigma
        {
            if (!NetworkServer.active)
            {
                return;
            }

            // Only the first applied stigma of type T is removed.
            var stigma = _appliedStigmas.FirstOrDefault(stigma => stigma is T);
            if (stigma != null)
            {
                RemoveStigma(stigma);
            }
        }

        [ServerCallback]
        public void RemoveStigma(Stigma stigma)
        {
            if (!NetworkServer.active)
            {
                return;
            }

            // An unknown or already removed stigma is ignored, so a repeated call does nothing.
            if (!_appliedStigmas.Contains(stigma))
            {
                return;
            }

            InternalRemoveStigmaAsync(stigma).Forget();
            RpcRemoveStigma(stigma);

            StatisticCollector.Collect("stigmaRemoved", new { stigmaId = stigma.Data.Id });
        }

        [ClientRpc]
        private void RpcRemoveStigma(Stigma stigma)
        {
            if (NetworkServer.active)
            {
                return;
            }

            InternalRemoveStigmaAsync(stigma).Forget();
        }

        private async UniTask InternalRemoveStigmaAsync(Stigma stigma)
        {
            if (!_appliedStigmas.Contains(stigma))
            {
                return;
            }

            // The stigma first undoes its effects, then leaves the set, then listeners are told.
            // Only after one more frame is the object holding the stigma and its initializer
            // destroyed, so listeners can still use it during the event.
            stigma.Remove();
            _appliedStigmas.Remove(stigma);

            OnStigmaRemovedEvent?.Invoke(stigma);

            await UniTask.Yield();
            Destroy(stigma.gameObject);
        }

        public bool IsApplied<T>()
            where T : Stigma
        {
            return _appliedStigmas.Any(stigma => stigma is T);
        }

        public bool IsApplied(string id)
        {
            return _appliedStigmas.Any(stigma => stigma.Data.Id == id);
        }

        /// <summary>
        /// The overload this calls returns early when not on the server.
        /// </summary>
        public void RemoveStigma(string id)
        {
            var stigma = _appliedStigmas.FirstOrDefault(stigma => stigma.Data.Id == id);
            if (stigma != null)
            {
                RemoveStigma(stigma);
            }
        }

        public T GetStigma<T>()
            where T : Stigma
        {
            return _appliedStigmas.FirstOrDefault(stigma => stigma is T) as T;
        }

        public int GetStigmaCount(StigmaType stigmaType)
        {
            return _appliedStigmas.Count(stigma => stigma.Data.Type == stigmaType);
        }

        /// <summary>
        /// Draws without replacement. The table is looked up by the next day number, or by -1 when
        /// there is no day cycle manager, and any type other than Angel or Devil throws. Example:
        /// weights A=10, B=30 and C=60 total 100. A roll of 35 passes A at 10 and stops at B at 40,
        /// so B is taken and the total drops to 70.
        /// </summary>
        public IEnumerable<string> GetRandomStigmasByType(int count, StigmaType stigmaType)
        {
            var day = DayCycleManager.IsExist ? DayCycleManager.Instance.DayCount + 1 : -1;
            var upgradeRatioData = new StigmaPercent();

            {
                upgradeRatioData = stigmaType switch
                                   {
                                       StigmaType.Angel => Database.Search<AngelStigmaPercent>($"{day}"),
                                       StigmaType.Devil => Database.Search<DevilStigmaPercent>($"{day}"),
                                       _                => throw new NotImplementedException()
                                   };
            }

            var upgrades = new List<Data.Stigma.Stigma>();
            // Candidates exclude stigmas already applied, disabled ones and ones not in game; an
            // id missing from the table weighs 0.
            upgrades.AddRange(Database.GetAll<Data.Stigma.Stigma>()
                                      .Where(x => !_appliedStigmas.Any(stigma => stigma.Data.Id == x.Id))
                                      .Where(x => x.IsEnabled)
                                      .Where(x => x.IsInGame));

            var totalPercent = upgrades.Sum(x => upgradeRatioData.Percents.GetValueOrDefault(x.Id, 0f));

            var result = new List<string>();
            // Once the candidates run out, later rounds add nothing, so the result can hold fewer
            // ids than count.
            for (var i = 0; i < count; ++i)
            {
                var randomValue = UnityEngine.Random.Range(0f, totalPercent);
                var currentPercent = 0f;
                foreach (var upgrade in upgrades)
                {
                    currentPercent += upgradeRatioData.Percents.GetValueOrDefault(upgrade.Id, 0f);
                    if (currentPercent >= randomValue)
                    {
                        result.Add(upgrade.Id);
                        upgrades.Remove(upgrade);

                        totalPercent -= upgradeRatioData.Percents.GetValueOrDefault(upgrade.Id, 0f);
                        break;
                    }
                }
            }

            return result.ToArray();
        }

        /// <summary>
        /// Makes the same draw, but the Great roulette types share the Angel or Devil table, and a
        /// candidate's roulette type must match exactly.
        /// </summary>
        public IEnumerable<string> GetRandomStigmasByRouletteType(int count, RouletteType rouletteType)
        {
            var day = DayCycleManager.IsExist ? DayCycleManager.Instance.DayCount + 1 : -1;
            var upgradeRatioData = new StigmaPercent();

            {
                var stigmaType = rouletteType switch
                                 {
                                     RouletteType.Angel or RouletteType.GreatAngel => StigmaType.Angel,
                                     RouletteType.Devil or RouletteType.GreatDevil => StigmaType.Devil,
                                     _                                             => throw new NotImplementedException()
                                 };

                upgradeRatioData = stigmaType switch
                                   {
                                       StigmaType.Angel => Database.Search<AngelStigmaPercent>($"{day}"),
                                       StigmaType.Devil => Database.Search<DevilStigmaPercent>($"{day}"),
                                       _                => throw new NotImplementedException()
                                   };
            }

            var upgrades = new List<Data.Stigma.Stigma>();
            upgrades.AddRange(Database.GetAll<Data.Stigma.Stigma>()
                                      .Where(x => x.RouletteType == rouletteType)
                                      .Where(x => !_appliedStigmas.Any(stigma => stigma.Data.Id == x.Id))
                                      .Where(x => x.IsEnabled)
                                      .Where(x => x.IsInGame));

            var totalPercent = upgrades.Sum(x => upgradeRatioData.Percents.GetValueOrDefault(x.Id, 0f));

            var result = new List<string>();
            for (var i = 0; i < count; ++i)
            {
                var randomValue = UnityEngine.Random.Range(0f, totalPercent);
                var currentPercent = 0f;
                foreach (var upgrade in upgrades)
                {
                    currentPercent += upgradeRatioData.Percents.GetValueOrDefault(upgrade.Id, 0f);
                    if (currentPercent >= randomValue)
                    {
                        result.Add(upgrade.Id);
                        upgrades.Remove(upgrade);

                        totalPercent -= upgradeRatioData.Percents.GetValueOrDefault(upgrade.Id, 0f);
                        break;
                    }
                }
            }

            return result.ToArray();
        }

        /// <summary>
        /// In the underworld the roulette sits at the sprite of the item Daddy is hovering, or at
        /// the origin if there is no such player or item. Elsewhere it uses the fixed overworld
        /// position.
        /// </summary>
        public static Vector3 GetRoulettePosition()
        {
            var player = PlayerManager.Daddy;
            return NetworkSingleton<Floor.Underworld>.IsExist && Floor.Underworld.Instance.IsUnderworld.CurrentValue ? (player != null && player.ItemHolderController.HoveredItem != null ? player.ItemHolderController.HoveredItem.itemSpriteTransform.position : Vector3.zero) : Instance._overworldRoulettePosition;
        }

        /// <summary>
        /// Filled in Awake and read by ApplyNewStigma(string).
        /// </summary>
        private readonly Dictionary<string, Type> _stigmaTypeById = new();

        private Vector3 _overworldRoulettePosition = new Vector3(51.180f, 30.02f, 0);
    }
}
