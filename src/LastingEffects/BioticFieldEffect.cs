/*
 * Follows the same pattern as the adrenaline field with another pooled prefab. A player holder
 * gets a StandAloneGas at its feet, initialized from the caster and the parameters. The field is
 * rebuilt whenever TimeLeft rises and released on removal. Here OnRpcApply calls the base first,
 * and the duration is not stored in Parameters.
 */
using Cysharp.Threading.Tasks;
using Data;
using CyvaVan.Data;
using CyvaVan.Util;
using Mirror;
using UnityEngine;

namespace LastingEffects
{
    public class BioticFieldEffect : LastingEffect
    {
        /// <summary>
        /// Index 0 holds a 0 placeholder; the constructor puts the interval, amount and radius at
        /// indices 1 to 3.
        /// </summary>
        private float AreaApplyTime => Parameters[1];
        private float AreaAmount => Parameters[2];
        private float AreaApplyRadius => Parameters[3];
        
        private float _previousTime;
        private StandAloneGas _field;
        
        private readonly LazyAddressable<GameObject> _bioticField = new("BioticField");
        
        public BioticFieldEffect() { }
        
        public BioticFieldEffect(Entity attacker, float duration, float areaApplyTime = 1.1f, float areaAmount = 5f, float areaApplyRadius = 3f)
        {
            SetParameters(Database.Search<Data.StatusEffect>("StatusEffect_BioticField_35"), attacker, duration, new []{ 0f, areaApplyTime, areaAmount, areaApplyRadius});
        }

        public override void OnRpcApply()
        {
            base.OnRpcApply();
            
            Player player = Holder.Entity as Player;
            // Non-player holders get no field, so _field stays null and the release steps do
            // nothing.
            if(player == null) return;
            
            _previousTime = TimeLeft;
            
            _field = PoolManager.Get(_bioticField.Value, player.PlayerFootTransform.position).GetComponent<StandAloneGas>();
            _field.Initialize(Caster.EntityType, Caster, AreaApplyTime, AreaAmount, AreaApplyRadius, Duration);
            _field.SetTarget(player.PlayerFootTransform, Vector2.zero);
        }
        
        public override void UpdateEffect()
        {
            base.UpdateEffect();
            
            // A rise in TimeLeft, for example from 1.0 to 8.0, marks a renewal, and the field is
            // swapped for a fresh one.
            if (TimeLeft > _previousTime)
            {
                _previousTime = TimeLeft;
                
                if (_field != null)
                    PoolManager.Release(_field.gameObject);
                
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
            if (_field != null)
                PoolManager.Release(_field.gameObject);
            // Cleared so a later remove cannot release the same pooled object again.
            _field = null;
        }
    }
}
