/*
 * Base for timed status effects attached to a LastingEffectHolder. SetParameters fills in data,
 * caster, duration and parameters once per instance. On an active server with no given instance
 * id, it also takes a fresh id from LastingEffectManager and registers the effect there. Lifecycle
 * hooks come in pairs: Cmd methods change gameplay state, Rpc methods handle visuals, and
 * Enable/Disable forward to Apply/Remove by default. Async loops in subclasses wait on
 * RemoveCancelToken, which removal cancels, so their work stops when the effect ends.
 */
using Cysharp.Threading.Tasks;
using CyvaVan.Data;
using System.Threading;
using UnityEngine;

namespace LastingEffects
{
    public abstract class LastingEffect : IWithData<Data.StatusEffect>
    {
        private bool _isInitialized;

        /// <summary>
        /// Only written through TimeLeft, so every change to it runs UpdateEffect.
        /// </summary>
        private float _timeLeft;
        public uint Id { get; private set; }
        public Entity Caster { get; set; }
        public LastingEffectHolder Holder { get; set; }
        public float Duration { get; set; }

        public bool IsProcessable = true;

        public float TimeLeft
        {
            get => _timeLeft;
            set
            {
                _timeLeft = value;
                UpdateEffect();
            }
        }

        /// <summary>
        /// Derived from Duration: with Duration 10 and TimeLeft 3 it reads 7. Setting it writes
        /// TimeLeft back, so UpdateEffect runs too.
        /// </summary>
        public float ElapsedTime
        {
            get => Duration - TimeLeft;
            set => TimeLeft = Duration - value;
        }

        public int Level { get; private set; }

        private CancellationTokenSource _removeCancelTokenSource;

        /// <summary>
        /// Created on first use and linked to the manager's destroyCancellationToken, so loops
        /// waiting on it end either when the effect is removed or when the manager is destroyed.
        /// </summary>
        protected CancellationToken RemoveCancelToken
        {
            get
            {
                _removeCancelTokenSource ??=
                    CancellationTokenSource.CreateLinkedTokenSource(NetworkSingleton<LastingEffectManager>.Instance
                        .destroyCancellationToken);
                return _removeCancelTokenSource.Token;
            }
        }
        
        protected Effect EffectObject;

        public Data.StatusEffect Data { get; set; }
        public DamageType DamageType;
        public float[] Parameters { get; private set; } = System.Array.Empty<float>();

        public virtual bool IsCanApplyTo(LastingEffectHolder holder) => true;

        public virtual void OnCmdApply()
        {
        }

        public virtual void OnRpcApply()
        {
            // A blank prefab path means this status has no visual, so nothing is spawned or
            // scaled.
            if (string.IsNullOrWhiteSpace(Data.EffectPrefab.Path)) return;
            
            var effect = NetworkSingleton<EffectManager>.Instance.CreateEffect(Data.EffectPrefab,
                Holder.Entity.CenterPos);
            effect.SetTarget(Holder.Entity.Center);
            // Players get the effect parented to their foot transform so it moves with them.
            if (Holder.Entity is Player player)
                effect.transform.SetParent(player.PlayerFootTransform);

            EffectObject = effect;
            AdjustScale(effect.transform, Holder.Entity, RemoveCancelToken).Forget();
        }

        /// <summary>
        /// Runs every frame until cancelled, scaling the target by the holder's center height over
        /// 0.545, so a center offset of 1.09 gives scale 2. For players the height is measured from
        /// the foot transform to the center. A destroyed target is skipped, but the loop keeps
        /// going.
        /// </summary>
        internal static async UniTaskVoid AdjustScale(Transform target, Entity holder, CancellationToken cancellationToken)
        {
            while (!cancellationToken.IsCancellationRequested)
            {
                float scaleRatio = holder.CenterOffset.y / 0.545f;
                if (holder is Player player) scaleRatio = ((player.CenterPos.y - player.PlayerFootTransform.position.y) / 0.545f);
                if (target)
                    target.localScale = Vector3.one * scaleRatio;
                await UniTask.Yield(cancellationToken);
            }
        }

        public virtual void OnCmdEnable()
        {
            OnCmdApply();
        }

        public virtual void OnRpcEnable()
        {
            OnRpcApply();
        }

        public virtual void OnCmdDisable()
        {
            OnCmdRemove();
        }

        public virtual void OnRpcDisable()
        {
            OnRpcRemove();
        }

        public virtual void OnCmdRemove()
        {
            _removeCancelTokenSource?.Cancel();
        }

        public virtual void OnRpcRemove()
        {
            DeleteParticle();
            _removeCancelTokenSource?.Cancel();
        }

        /// <summary>
        /// Clears the reference after stopping, so a second call does nothing.
        /// </summary>
        protected virtual void DeleteParticle(ParticleSystemStopBehavior stopBehavior = ParticleSystemStopBehavior.StopEmitting)
        {
            if (EffectObject == null) return;
            EffectObject.StopAndRelease(stopBehavior);
            EffectObject = null;
        }

        /// <summary>
        /// Must be called exactly once per instance; a second call throws. Level comes from the
        /// first parameter, truncated, or is 0 when there are none. With instanceId 0 the effect
        /// asks the manager for a new id and registers itself, but only on an active server with an
        /// existing manager; otherwise Id stays 0. A non-zero instanceId is taken as the id without
        /// registering.
        /// </summary>
        public void SetParameters(Data.StatusEffect data, Entity caster, float duration, float[] parameters = null, uint instanceId = 0, DamageType damageType = DamageType.None)
        {
            if (_isInitialized) throw new System.Exception("Cannot initialize twice");
            parameters ??= System.Array.Empty<float>();

            _isInitialized = true;
            Data = data;
            Caster = caster;
            Duration = duration;
            // Set after Duration so ElapsedTime starts at 0 when UpdateEffect first runs.
            TimeLeft = duration;
            DamageType = damageType;

            Level = parameters.Length > 0 ? (int)parameters[0] : 0;
            Parameters = parameters;

            if (instanceId == 0)
            {
                if (!Mirror.NetworkServer.active || !NetworkSingleton<LastingEffectManager>.IsExist) return;

                Id = NetworkSingleton<LastingEffectManager>.Instance.GetNextId();
                NetworkSingleton<LastingEffectManager>.Instance.Create(this, Parameters);
                return;
            }

            Id = instanceId;
        }

        /// <summary>
        /// Hook called on every TimeLeft assignment, including the one in SetParameters; it is
        /// empty by default.
        /// </summary>
        public virtual void UpdateEffect()
        {
        }
    }
}
