/*
 * Gives the player a thorn counter: each hit passed through the player's take-damage pre-processor
 * plays a thorn burst and, on the server, hits nearby attackable entities shortly after.
 * OnRpcApply registers the pre-processor and a damaged-trait helper, and OnRpcRemove undoes both
 * and cancels any pending strike. One cancellation source is shared, so each new scheduling
 * cancels the previous one.
 */
using System;
using System.Threading;
using Cysharp.Threading.Tasks;
using DamageNumbersPro;
using InGameEvent.LivingEntity;
using CyvaVan.Util;
using Mirror;
using ZLinq;

namespace Traits
{
    public class Thorn : Trait
    {
        private static readonly LazyResource<Effect> ThornParticle =
            new("Prefab/TraitEffect/Thorn/FX_Thorn");

        /// <summary>
        /// Recreated for each delayed strike and linked to destroyCancellationToken, so destroying
        /// the component also stops a pending strike.
        /// </summary>
        private CancellationTokenSource _cancellationTokenSource;
        private bool _isCoolTime;
        /// <summary>
        /// Multiplier on the incoming hit's damage, not a flat amount.
        /// </summary>
        public float Damage => Data.Params[0];
        /// <summary>
        /// Radius of the burst, multiplied by the player's scale ratio wherever it is used.
        /// </summary>
        public float Range => Data.Params[1];
        public float Delay => Data.Params[2];

        private Helpers.DamagedTraitHelper _damagedTraitHelper;
        
        protected override void OnRpcApply()
        {
            _cancellationTokenSource?.Cancel();
            Player.TakeDamagePreProcessor.AddPreProcessor(OnTakeDamage, true);
            _damagedTraitHelper = Helpers.DamagedTraitHelper.Create(this, Player);
            _damagedTraitHelper.RpcApply();
        }
        
        [ClientRpc]
        private void RpcThornGo(UnityEngine.Vector2 position)
        {
            if (!Player)
                return;

            var instance = NetworkSingleton<EffectManager>.Instance.CreateEffect(ThornParticle.Value.gameObject, position);
            // Half the scaled range, e.g. Range 4 and ratio 1.5 give a local scale of 3 on x and
            // y.
            instance.transform.localScale = new UnityEngine.Vector3(Range * Player.PlayerScaleController.PlayerScaleRatio, Range * Player.PlayerScaleController.PlayerScaleRatio, 1) / 2;
            this.TriggerActivateTrait();

            // Cached in OnRpcOwnerChanged and may be absent, so this visual is optional.
            if (_playerThorn)
            {
                _playerThorn.PlayThorn();
            }
        }
        
        private void OnTakeDamage(AttackEvent attackEvent)
        {
            RpcThornGo(Player.CenterPos);
            
            // The burst visual is sent for every hit, but only the server deals the thorn damage.
            if (!NetworkServer.active)
                return;

            DaleyDamage(attackEvent).Forget();
        }

        private PlayerThorn _playerThorn;
        protected override void OnRpcOwnerChanged()
        {
            base.OnRpcOwnerChanged();
            
            // With no owner, the previously cached PlayerThorn is kept.
            if (Owner == null)
                return;
            
            _playerThorn = Owner.Player.PlayerObjectController.VisualController.GetComponentInChildren<PlayerThorn>();
            
        }

        private async UniTask DaleyDamage(AttackEvent attackEvent)
        {
            _cancellationTokenSource?.Cancel();
            _cancellationTokenSource = CancellationTokenSource.CreateLinkedTokenSource(destroyCancellationToken);
            // During this 0.05 second wait, a further hit cancels this strike and schedules its
            // own, so only the last of several quick hits deals thorn damage.
            await UniTask.Delay(TimeSpan.FromSeconds(0.05f), cancellationToken: _cancellationTokenSource.Token);
            
            var attacker = Player;
            var damageTakers = MonoSingleton<EntityManager>.Instance.LivingEntities
                .Where(target => target != null && !target.IsDead)
                .Where(target => attacker != null && attacker.Team.IsCanAttack(target.Team) && attacker.AttackTargets.HasFlagNonAlloc(target.EntityType))
                .Where(target => UnityEngine.Vector2.Distance(Player.CenterPos, target.transform.position) <= Range * Player.PlayerScaleController.PlayerScaleRatio)
                .ToArray();

            // At most the first five matching entities in the manager's order are hit, not the
            // nearest five; the player itself is skipped but still takes one of those places.
            var targetCount = 5 > damageTakers.Length ? damageTakers.Length : 5;
            for (var i = 0; i < targetCount; i++)
            {
                if (damageTakers[i] == attacker)
                    continue;
                
                // Damage scales with the triggering hit, e.g. Damage 0.5 and a 20-point hit deal
                // 10 explosion damage with a 0.2 second knock-back.
                damageTakers[i].TakeDamage(new AttackEvent
                {
                    damage = Damage * attackEvent.damage,
                    attacker = attacker,
                    damageType = DamageType.Explosion,
                    knockBackTime = 0.2f,
                    strength = 0.5f
                });
            }
        }

        private async UniTask DelayAsync()
        {
            if (_isCoolTime)
                return;

            _isCoolTime = true;
            
            _cancellationTokenSource?.Cancel();
            _cancellationTokenSource = CancellationTokenSource.CreateLinkedTokenSource(destroyCancellationToken);
            var token = _cancellationTokenSource.Token;
            await UniTask.Delay(TimeSpan.FromSeconds(Delay), cancellationToken: token);
            
            _isCoolTime = false;
        }
        
        protected override void OnRpcRemove()
        {
            _cancellationTokenSource?.Cancel();
            
            Player.TakeDamagePreProcessor.RemovePreProcessor(OnTakeDamage);
            
            _damagedTraitHelper?.Dispose();
        }

        public override bool Weaved()
        {
            return true;
        }

    }
}
