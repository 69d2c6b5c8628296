/*
 * Runs a laser boss on top of BossBase. It keeps per-renderer copies of the body materials that
 * use one shader graph, and it swaps their overlay texture on clients when the boss enters or
 * leaves the groggy state. When a skill ends, the boss stores that skill's position type and spare
 * time before the base handler runs. It counts finished skills other than random pop shots, and
 * the count stays until ResetSkillCounter sets it back to zero. Entering groggy clears all three
 * attack animator flags, so no attack animation keeps playing during the stun.
 */
using System.Collections.Generic;
using Mirror;
using Prototype.Boss.LaserBoss.Skill;
using UnityEngine;

namespace Prototype.Boss.LaserBoss
{
    public class LaserBoss : BossBase
    {
        [SerializeField] public CustomNetworkAnimator animator;
        [SerializeField] public _02.Scripts.UI.StateEventProxy stateEventProxy;
        [SerializeField] public LazerBossPartController lazerBossPartController;
        [SerializeField] Texture2D overlayTextureNormal;
        [SerializeField] Texture2D overlayTextureGroggy;

        private readonly List<Material> _bodyMaterials = new();
        public int SkillCounter { get; private set; } = 0;
        /// <summary>
        /// Rage is allowed once health drops below half of max health; for example, 40 out of 100
        /// gives 0.4, which passes.
        /// </summary>
        public override bool IsRageAble => CurrentEntity.Health / CurrentEntity.Stat.MaxHealth.Value < 0.5f;
        public PositionType PreviousPositionType { get; private set; }

        protected override void Awake()
        {
            base.Awake();
            SpriteRenderer[] spriteRenderers = GetComponentsInChildren<SpriteRenderer>();
            foreach (SpriteRenderer spriteRenderer in spriteRenderers)
            {
                // The check reads sharedMaterial, so non-matching renderers are left alone.
                // Reading material for the matches gives each renderer its own instance, so
                // texture swaps affect only this boss.
                if (spriteRenderer.sharedMaterial.shader.name == "Shader Graphs/LaserBossEntity")
                {
                    _bodyMaterials.Add(spriteRenderer.material);
                }
            }
        }

        protected override void OnDestroy()
        {
            base.OnDestroy();
            _bodyMaterials.Clear();
        }

        protected override void OnGroggy()
        {
            base.OnGroggy();
            RpcPlayGroggySound();
            animator.SetBool(AnimatorHash.IsAttacking, false);
            animator.SetBool(AnimatorHash.IsUnitAttacking, false);
            animator.SetBool(AnimatorHash.IsUltimateAttacking, false);
            animator.SetBool(AnimatorHash.IsGroggy, true);
            RpcSetGroggyOverlayTexture();
        }

        [ClientRpc]
        private void RpcPlayGroggySound()
        {
            MonoSingleton<SoundManager>.Instance.PlaySound(new SoundData()
            {
                SoundEnum = SoundEnum.Laser_Groggy,
                Position = transform.position,
                Volume = 0.4f,
                MinDistance = 30,
            });
        }

        protected override void OnGroggyEnd()
        {
            // The base groggy-end logic runs only where the server is active; the animator flag
            // and the overlay RPC run in either case.
            if (NetworkServer.active)
            {
                base.OnGroggyEnd();
            }
            animator.SetBool(AnimatorHash.IsGroggy, false);
            RpcSetNormalOverlayTexture();
        }

        [ClientRpc]
        private void RpcSetGroggyOverlayTexture() => SetRendererOverlayTexture(overlayTextureGroggy);
        [ClientRpc]
        private void RpcSetNormalOverlayTexture() => SetRendererOverlayTexture(overlayTextureNormal);

        /// <summary>
        /// Every collected material instance gets the texture. If no renderer matched the shader in
        /// Awake, nothing changes.
        /// </summary>
        private void SetRendererOverlayTexture(Texture texture)
        {
            foreach (Material material in _bodyMaterials)
            {
                material.SetTexture(ShaderHash._OverlayTex, texture);
            }
        }

        protected override void OnSkillEnd(BossSkillHolder bossSkillHolder)
        {
            if (bossSkillHolder is LaserBossSkill laserBossSkill)
            {
                // Storing the position type lets LaserBossSkill.IsAttackable refuse a next skill
                // that uses the same position as this one.
                PreviousPositionType = laserBossSkill.PositionType;
                SkillSpareTime = laserBossSkill.SkillSpareTime;
            }
            base.OnSkillEnd(bossSkillHolder);
            // LaserRandomPopShots still updates the position and spare time above, but it does not
            // add to the counter.
            if (bossSkillHolder is not LaserRandomPopShots)
            {
                SkillCounter++;
            }
        }

        public void ResetSkillCounter()
        {
            SkillCounter = 0;
        }
    }
}
