/*
 * Attaches a pooled gas field to a player holder's feet for the effect's lifetime and rebuilds it
 * whenever the effect is renewed. OnRpcApply takes a StandAloneGas from the pool, initializes it
 * with the caster and the parameter values, and makes it follow the foot transform. UpdateEffect
 * compares TimeLeft with the value from the previous call: a rise means the time was reset, so the
 * old field is released and OnRpcApply runs again. OnRpcRemove releases whatever field is current.
 */
using Cysharp.Threading.Tasks;
using Data;
using CyvaVan.Data;
using CyvaVan.Util;
using Mirror;
using UnityEngine;

namespace LastingEffects
{
    public class AdrenalineFieldEffect : LastingEffect
    {
        /// <summary>
        /// Parameters[0] is a placeholder; the constructor stores duration at index 1, so these
        /// read apply time, amount and radius from indices 2 to 4.
        /// </summary>
        private float AreaApplyTime => Parameters[2];
        private float AreaAmount => Parameters[3];
        private float AreaApplyRadius => Parameters[4];
        
        /// <summary>
        /// TimeLeft as seen on the last update; only a rise against it matters.
        /// </summary>
        private float _previousTime;
        private StandAloneGas _field;
        
        private readonly LazyAddressable<GameObject> _adrenalineField = new("AdrenalineField");
        
        public AdrenalineFieldEffect() { }
        
        public AdrenalineFieldEffect(Entity attacker, float duration, float areaApplyTime = 1.1f, float areaAmount = 2f, float areaApplyRadius = 3f)
        {
            SetParameters(Database.Search<Data.StatusEffect>("StatusEffect_AdrenalineField_36"), attacker, duration, new []{ 0f, duration, areaApplyTime, areaAmount, areaApplyRadius});
        }

        public override void OnRpcApply()
        {
            Player player = Holder.Entity as Player;
            if(player == null) return;
            
            // Baseline for UpdateEffect, so a newly built field is not treated as a renewal on the
            // next frame.
            _previousTime = TimeLeft;
            
            _field = PoolManager.Get(_adrenalineField.Value, player.PlayerFootTransform.position).GetComponent<StandAloneGas>();
            _field.Initialize(Caster.EntityType, Caster, AreaApplyTime, AreaAmount, AreaApplyRadius, Duration);
            _field.SetTarget(player.PlayerFootTransform, Vector2.zero);
        }
        
        public override void UpdateEffect()
        {
            base.UpdateEffect();
            
            // TimeLeft normally shrinks each update, so going from 0.8 to 6.0 means the effect was
            // renewed; the old field is released and a new one is built with the current Duration.
            if (TimeLeft > _previousTime)
            {
                _previousTime = TimeLeft;
                
                if (_field != null)
                    PoolManager.Release(_field.gameObject);
                
                // Rebuilding reads Holder.Entity, so it is skipped when there is no holder.
                if (Holder != null)
                    OnRpcApply();
            }
            else
            {
                _previousTime = TimeLeft;
            }
        }

        public override void OnRpcRemove()
        {
            base.OnRpcRemove();
            // On a non-player holder OnRpcApply created no field, so _field stays null here.
            if (_field != null)
                PoolManager.Release(_field.gameObject);
            _field = null;
        }
    }
}
