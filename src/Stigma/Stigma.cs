/*
 * Defines a networked modifier base that loads its data record by id, runs apply and remove hooks
 * split into server-only and every-peer steps, and signals when its goal is met. Apply runs
 * OnCmdApply only where a server is active, then OnRpcApply locally; Remove does the same once,
 * then disposes the bag and cancels RemoveCancellationToken. The generic subclass builds a
 * Mission<T> from InitialState and ConditionObjective and mirrors its state into a formatted
 * string property. On completion it asks the StigmaHolder singleton to remove the stigma, and
 * completion reached on the server is relayed to clients by RPC.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using Data.Stigma;
using Data.Stigma.StigmatoryEffect;
using CyvaVan.Data;
using CyvaVan.Util;
using UnityEngine;
using R3;
using Mirror;
using ZLinq;

namespace Stigma
{
    public abstract class Stigma : NetworkBehaviour
    {
        protected abstract string UpgradeId { get; }

        protected DisposableBag DisposableBag = new();
        public ReactiveProperty<bool> IsConditionComplete { get; } = new(false);

        private Data.Stigma.Stigma _data; 
        /// <summary>
        /// Loaded on first read and cached in _data, so UpgradeId must be valid by then; a null
        /// search result is searched again on the next read.
        /// </summary>
        public Data.Stigma.Stigma Data => _data ??= Database.Search<Data.Stigma.Stigma>(UpgradeId);

        private bool _isRemoved = false;
        private CancellationTokenSource _removeCancellationTokenSource = null;
        /// <summary>
        /// The source is created on first request. If a token was taken before Remove, later reads
        /// return that cancelled token; if none was, Remove cancels nothing and a later read gets a
        /// fresh, uncancelled one.
        /// </summary>
        protected CancellationToken RemoveCancellationToken => (_removeCancellationTokenSource ??= new CancellationTokenSource()).Token;

        public StigmaHolder StigmaHolder { get; set; } = null;
        public StigmaInitializer Initializer { get; private set; } = null;

        public abstract ReadOnlyReactiveProperty<string> ConditionString { get; }
        public abstract ReadOnlyReactiveProperty<string> InitalConditonString { get; }
        
        /// <summary>
        /// A new chain is built on each read; it recomputes GetDescription whenever the language or
        /// Helpers.DayFloorString.Value changes, starting from the text at read time.
        /// </summary>
        public virtual ReadOnlyReactiveProperty<string> StigmaDescription => LanguageManager.ObservableLanguage
            .CombineLatest(Helpers.DayFloorString.Value, (_, _) => Unit.Default)
            .Select(this, (_, stigma) => GetDescription(stigma))
            .ToReadOnlyReactiveProperty(GetDescription(this));

        public virtual ReadOnlyReactiveProperty<string> ConditionStateString => null;

        private static string GetDescription(Stigma stigma)
        {
            // Params are converted with the invariant culture, so decimals use a dot whatever the
            // locale, and are passed with Color.yellow and an empty dictionary.
            var description = StringFormatterUtility.FormatString(
                LanguageManager.Text(stigma.Data.DescriptionId),
                stigma.Data.Params.AsValueEnumerable().Select(x => x.ToString(CultureInfo.InvariantCulture)).ToArray(),
                Color.yellow,
                new Dictionary<string, string>()
            );
            var condition = stigma.InitalConditonString?.CurrentValue ?? string.Empty;

            // The {Stage} placeholder is filled with the initial condition text, or emptied when
            // that is null, as for bool stigmas; a leading space is always prepended.
            return " " + description.Replace("{Stage}", condition);
        }

        public void SetInitializer(StigmaInitializer initializer) => Initializer = initializer;

        /// <summary>
        /// On a host both hooks run; on a pure client only OnRpcApply runs. Each peer must call
        /// Apply itself, since nothing here sends it over the network.
        /// </summary>
        public virtual void Apply()
        {
            if(NetworkServer.active)
            {
                OnCmdApply();
            }
            OnRpcApply();
        }

        public virtual void Remove()
        {
            // Makes Remove run only once, since both an explicit call and OnDestroy reach it.
            if (_isRemoved) return;
            
            _isRemoved = true;

            if (NetworkServer.active)
            {
                OnCmdRemove();
            }
            OnRpcRemove();
            
            // The bag is disposed and then replaced, so anything added after removal goes into a
            // live bag.
            DisposableBag.Dispose();
            DisposableBag.Clear();
            DisposableBag = new();
            
            // Cancels only if a token was ever requested.
            _removeCancellationTokenSource?.Cancel();
        }

        /// <summary>
        /// On the server this also broadcasts to clients; a client receiving the RPC re-enters here
        /// with NetworkServer inactive, so it only sets the flag.
        /// </summary>
        protected void OnConditionComplete()
        {
            IsConditionComplete.Value = true;
            
            if (NetworkServer.active)
            {
                RpcOnConditionComplete();
            }
        }

        [ClientRpc]
        void RpcOnConditionComplete()
        {
            // A host has already run OnConditionComplete locally, so it skips the RPC rather than
            // run it twice.
            if(NetworkServer.active)
                return;
            
            OnConditionComplete();
        }

        private void OnDestroy()
        {
            Remove();
        }

        protected virtual void OnCmdApply()
        {
        }

        protected virtual void OnRpcApply()
        {
        }

        protected virtual void OnCmdRemove()
        {
        }

        protected virtual void OnRpcRemove()
        {
        }
    }

    public abstract class Stigma<T> : Stigma
    {
        protected abstract T InitialState { get; }
        protected abstract bool ConditionObjective(T state);
        
        /// <summary>
        /// Created in Apply; ConditionState and Remove read it without a null check, so Apply must
        /// come first.
        /// </summary>
        Scripts.Missions.Mission<T> _condition;
        ReactiveProperty<string> _conditionStateReactive;
        ReadOnlyReactiveProperty<string> _conditionStateStringCache;
        IDisposable _conditionStateSubscription;

        public T ConditionState
        {
            get => _condition.State.Value;
            protected set => _condition.State.Value = value;
        }

        public override ReadOnlyReactiveProperty<string> ConditionStateString
        {
            get
            {

                // bool conditions have no progress text, so no property is built.
                if (typeof(T) == typeof(bool))
                    return null;

                // Rebuilt when missing or disposed by Remove, so callers get a live property even
                // before Apply, which later fills it in.
                if (_conditionStateStringCache == null ||
                    _conditionStateReactive == null ||
                    _conditionStateReactive.IsDisposed)
                {
                    _conditionStateReactive = new ReactiveProperty<string>(string.Empty);
                    _conditionStateStringCache = _conditionStateReactive.ToReadOnlyReactiveProperty();
                }

                return _conditionStateStringCache;
            }
        }

        public override ReadOnlyReactiveProperty<string> ConditionString => GetConditionString();
        public override ReadOnlyReactiveProperty<string> InitalConditonString => GetInitalConditionString();

        protected virtual ReadOnlyReactiveProperty<string> GetInitalConditionString()
        {
            // The cast through object reaches the typed InitialState. int goes through
            // Helpers.DayFloorString.GetValue, float becomes plain text fixed at call time, bool
            // gives null and any other T throws.
            return typeof(T) switch
            {
                var t when t == typeof(int) =>
                    Helpers.DayFloorString.GetValue((uint)((object)this as Stigma<int>)!.InitialState),
                var t when t == typeof(float) =>
                    new ReactiveProperty<string>(string.Format("{0}", ((object)this as Stigma<float>)!.InitialState)),
                var t when t == typeof(bool) => null,
                _ => throw new NotImplementedException(string.Format("ConditionString not implemented for type {0}", typeof(T)))
            };
        }

        protected virtual ReadOnlyReactiveProperty<string> GetConditionString()
        {
            // Unlike the initial string, int uses ConditionState as it is at call time, and float
            // returns the live countdown from ConditionStateString.
            return typeof(T) switch
            {
                var t when t == typeof(int) =>
                    Helpers.DayFloorString.GetValue((uint)((object)this as Stigma<int>)!.ConditionState),
                var t when t == typeof(float) =>
                    ConditionStateString,
                var t when t == typeof(bool) => null,
                _ => throw new NotImplementedException(string.Format("ConditionString not implemented for type {0}", typeof(T)))
            };
        }

        public override void Apply()
        {
            _condition = new Scripts.Missions.Mission<T>(InitialState, ConditionObjective);

            // The string property is seeded with the initial state before subscribing, so readers
            // see a value at once.
            var formattedValue = FormatStateToString(_condition.State.Value);

            if (_conditionStateReactive == null || _conditionStateReactive.IsDisposed)
            {
                _conditionStateReactive = new ReactiveProperty<string>(formattedValue);
                _conditionStateStringCache = _conditionStateReactive.ToReadOnlyReactiveProperty();
            }
            else
            {
                _conditionStateReactive.Value = formattedValue;
            }

            _conditionStateSubscription?.Dispose();
            // Reformats on every state change, skipping updates once the property has been
            // disposed.
            _conditionStateSubscription = _condition.State.Subscribe((state) =>
            {
                if (_conditionStateReactive != null && !_conditionStateReactive.IsDisposed)
                {
                    _conditionStateReactive.Value = FormatStateToString(state);
                }
            });
            _condition.OnCompleted += OnConditionComplete;
            // The subscription fires at once with false, which is ignored; when completion
            // arrives, locally or by RPC, the holder singleton removes this stigma. AddTo(this)
            // ties it to this component rather than to the bag.
            IsConditionComplete.Subscribe(this, (isComplete, state) =>
            {
                if (!isComplete)
                    return;
                NetworkSingleton<StigmaHolder>.Instance.RemoveStigma(state);
            }).AddTo(this);
            base.Apply();
        }

        public override void Remove()
        {
            _conditionStateSubscription?.Dispose();
            _conditionStateSubscription = null;

            // Subscriptions and properties are torn down before base.Remove runs the removal hooks
            // and disposes the bag.
            _condition.Dispose();
            _conditionStateStringCache?.Dispose();
            _conditionStateStringCache = null;
            _conditionStateReactive?.Dispose();
            _conditionStateReactive = null;

            base.Remove();
        }

        private string FormatStateToString(T value)
        {
            if (typeof(T) == typeof(int))
            {
                var intValue = (int)(object)value;
                return string.Format("{0}", intValue);
            }
            else if (typeof(T) == typeof(float))
            {
                var floatValue = (float)(object)value;
                var initialValue = ((object)this as Stigma<float>).InitialState;

                // 残り時間を計算（初期値 - 現在値）
                var remainingSeconds = Mathf.Max(0f, initialValue * 60f - floatValue);

                // 分と秒に変換
                var minutes = (int)(remainingSeconds / 60f);
                var seconds = (int)(remainingSeconds % 60f);

                return string.Format("{0}:{1:D2}", minutes, seconds);
            }
            else if (typeof(T) == typeof(bool))
            {
                // bool conditions show no text.
                return string.Empty;
            }
            else
            {
                throw new NotImplementedException(string.Format("ConditionStateString not implemented for type {0}", typeof(T)));
            }
        }
    }
}
