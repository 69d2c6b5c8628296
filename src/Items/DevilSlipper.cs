/*
 * Kunai variant that attaches a hit handler to every bullet it creates while equipped. On the
 * server, a hit on a living target adds a poison stack effect, value 3, from the player. It also
 * plays the VirusEffect particle at the bullet, with its Y scale set to ExplosionManager.YRatio.
 */
using LastingEffects;
using Attacks;
using CyvaVan.Util;
using Mirror;
using UnityEngine;

namespace Items
{
    public class DevilSlipper : Kunai
    {
        static readonly LazyAddressable<GameObject> ParticleSystem = new("VirusEffect");

        public override void Equip()
        {
            base.Equip();
            OnBulletCreated += OnBulletCreatedHandler;
        }

        public override void UnEquip()
        {
            OnBulletCreated -= OnBulletCreatedHandler;
            base.UnEquip();
        }

        private void OnBulletCreatedHandler(Bullet bullet)
        {
            // A separate closure for each bullet, capturing that bullet for the effect position.
            bullet.OnClientBulletHit += (_, e) =>
            {
                if (!NetworkServer.active)
                    return;
                if (Player == null)
                    return;
                if (e.target is LivingEntity le)
                {
                    le.LastingEffectHolder.Add(new PoisonStackEffect(Player, 3f));
                    NetworkSingleton<EffectManager>.Instance.CreateEffect(ParticleSystem, bullet.transform.position).transform.localScale = new Vector3(1, ExplosionManager.YRatio, 1);
                }
            };
        }
    }
}
