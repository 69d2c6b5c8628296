/*
 * Strips negative status effects from the holder for as long as it lasts. OnCmdApply removes those
 * already present and subscribes to the holder's add event. Each negative effect added later is
 * removed at once, and a cleansing visual shows when the rejected type changes. OnCmdRemove
 * unsubscribes.
 */
using Data;
using CyvaVan.Data;
using CyvaVan.Util;
using UnityEngine;

namespace LastingEffects
{
    public class CleanseEffect : LastingEffect
    {
        private StatusEffect _recentEffect;
        private static readonly LazyAddressable<GameObject> CleansingEffect = new("CleanseEffect");
        
        public CleanseEffect() { }
        
        public CleanseEffect(Entity attacker, float duration)
        {
            SetParameters(Database.Search<Data.StatusEffect>("StatusEffect_Cleanse_16"), attacker, duration);
        }

        public override void OnCmdApply()
        {
            Holder.OnClientLastingEffectAdded += OnCmdLastingEffectAdded;
            
            // Takes a snapshot, since Remove changes Holder.Effects during the loop.
            var effects = Holder.Effects.ToArray();
            foreach (var effect in effects)
            {
                if(effect.Data.StatusEffectType == StatusEffectType.Negative)
                    Holder.Remove(effect);
            }
        }

        private void OnCmdLastingEffectAdded(LastingEffect lastingEffect)
        {
            if (lastingEffect.Data.StatusEffectType == StatusEffectType.Negative)
            {
                Holder.Remove(lastingEffect);
                
                // The first rejection only records its type; later ones show the visual when the
                // type differs, so burn, burn, confuse shows it once, at confuse.
                if (_recentEffect == StatusEffect.None)
                {
                    _recentEffect = lastingEffect.Data.StatusEffectEnum;
                    return;
                }

                if (_recentEffect != lastingEffect.Data.StatusEffectEnum)
                {
                    _recentEffect = lastingEffect.Data.StatusEffectEnum;
                    NetworkSingleton<EffectManager>.Instance.CreateEffect(CleansingEffect, Holder.Entity.Center.transform.position);
                }
            }
        }

        public override void OnCmdRemove()
        {
            base.OnCmdRemove();
            // Without this, the handler would keep stripping effects after the cleanse ends.
            Holder.OnClientLastingEffectAdded -= OnCmdLastingEffectAdded;
        }
    }
}
