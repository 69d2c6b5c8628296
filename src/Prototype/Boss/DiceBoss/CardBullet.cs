/*
 * Boss bullet shaped like a card, whose hit behavior depends on a color chosen by index.
 * SetCardType swaps the sprite, trail color and material color, and stores the type. AttackThis
 * later uses that type to pick a hit effect prefab and a sound, and applies one extra effect
 * before calling the base attack. Green hits enlarge a player for a while, red hits add an
 * explosion at the player's feet, yellow hits stun, and magenta hits are marked critical.
 */
using System;
using Cysharp.Threading.Tasks;
using CyvaVan.Util.Preset;
using Mirror;
using Prototype.Boss.DiceBoss.Skill;
using UnityEngine;

namespace Prototype.Boss.DiceBoss
{
    // ============================================================
    // 타입
    // ============================================================

    public class CardBullet : Bullet
    {
        [SerializeField] private SpriteRenderer spriteRenderer;
        [SerializeField] private Sprite[] spriteVariants;
        [SerializeField] private ParticleSystem _trailEffect;
        [SerializeField] private Color[] _trailColors;
        [SerializeField] private Color[] _emissionColors;
        [SerializeField] private SoundEnum[] _sounds;
        [SerializeField] private GameObject[] _effectPrefabs;

        /// <summary>
        /// Used when SetCardType is never called or gets an out-of-range index, so such bullets act
        /// as magenta and read the magenta entries of the sound and effect arrays.
        /// </summary>
        private CardType _cardType = CardType.Magenta;
        private ShotCard shotCard;

        [Header("Card Effect Settings")]
        [Header("Green Card - Upscale")]
        [SerializeField] private float upscaleMultiplier = 1.4f;

        [SerializeField] private float upscaleDuration = 3f;
        [SerializeField] private float upscaleTextLength = 2f;

        [Header("Red Card - Explosion")]
        [SerializeField] private float explosionRadius = 2f;

        [Header("Yellow Card - Stun")]
        [SerializeField] private float stunDuration = 0.8f;

        public override void OnSpawned()
        {
            base.OnSpawned();
            SetInfinityLife();
        }

        // ============================================================
        // Public Methods
        // ============================================================

        public void SetCardType(int index)
        {
            if (spriteVariants.Length == 0) return;
            // Only spriteVariants bounds the index. The trail, emission, sound and effect arrays
            // are read with the same index or card type, so each needs at least as many entries,
            // in CardType order.
            if (index < 0 || index >= spriteVariants.Length) return;

            spriteRenderer.sprite = spriteVariants[index];
            var mainModule = _trailEffect.main;
            mainModule.startColor = _trailColors[index];

            var col = spriteRenderer.material.GetColor("_Color");
            col = _emissionColors[index];
            spriteRenderer.material.SetColor("_Color", col);

            // The cast ties array position to enum value: index 0 becomes the CardType whose value
            // is 0, and so on.
            _cardType = (CardType)index;
        }

        public void SetShotCard(ShotCard card)
        {
            shotCard = card;
        }

        // ============================================================
        // Protected Methods
        // ============================================================

        protected override void AttackThis(IDamageTaker target)
        {
            var player = target as Player;
            NetworkSingleton<EffectManager>.Instance.CreateEffect(_effectPrefabs[(int)_cardType], transform.position);
            MonoSingleton<SoundManager>.Instance.PlaySound(new SoundData
            {
                SoundEnum = _sounds[(int)_cardType],
                Position = transform.position,
                Volume = 1f,
                MinDistance = 30f
            });

            switch (_cardType)
            {
                case CardType.Green:
                    if (player != null)
                        UpscalePlayer(player);
                    break;

                case CardType.Red:
                    if (player != null)
                        Explode(player);
                    break;

                case CardType.Yellow:
                    if (player != null)
                        StunPlayer(player);
                    break;

                case CardType.Magenta:
                    // Magenta is the only type that also acts on non-player targets. It sets the
                    // critical flag on the attack event before base.AttackThis runs with that
                    // event.
                    SetCritical();
                    break;
            }

            base.AttackThis(target);
        }

        // ============================================================
        // Private Methods - Card Effects
        // ============================================================

        private void UpscalePlayer(Player player)
        {
            if (shotCard == null)
                return;

            // No upscale starts when the ShotCard refuses the player. The entry added here is
            // removed again at the end of UpscaleTask.
            if (!shotCard.TryAddUpscaledPlayer(player))
                return;

            UpscaleTask(player).Forget();
        }

        private async UniTask UpscaleTask(Player player)
        {
            if (shotCard == null)
                return;

            // Only the server creates the shout text, while the scaling below runs wherever this
            // hit is handled.
            if (NetworkServer.active)
            {
                NetworkSingleton<NPCTextManager>.Instance.CreateNPCText(player.CenterPos, 
                    new LanguageNetworkString("Script_GiantEffect"), upscaleTextLength, NPCTextType.Shout);
            }

            // Passing this bullet as the scale source lets UndoScaleSource remove exactly this
            // change after the wait. With the defaults, the player is at 1.4 times size for 3
            // seconds.
            player.ScaleController.ChangeScale(Vector3.one * upscaleMultiplier, this);
            await UniTask.WaitForSeconds(upscaleDuration);

            player.ScaleController.UndoScaleSource(this);
            shotCard.RemoveUpscaledPlayer(player);
        }


        private void Explode(Player player)
        {
            if (attackEvent.attacker == null) return;

            // The explosion reuses the bullet's own damage and is centered on the hit player's
            // feet, with a default radius of 2. It passes EntityType.All and the player's team.
            NetworkSingleton<ExplosionManager>.Instance.CreateExplosion(
                attackEvent.attacker,
                player.PlayerFootTransform.position,
                attackEvent.damage,
                explosionRadius,
                EntityType.All,
                player.Team);
        }

        private void StunPlayer(Player player)
        {
            if (attackEvent.attacker == null) return;

            player.LastingEffectHolder.Add(new LastingEffects.StunEffect(attackEvent.attacker, stunDuration));
        }

        private void SetCritical()
        {
            attackEvent.isCritical = true;
        }
    }
}
