/*
 * Represents one networked floor region of the stumble boss arena. It finds living players inside
 * its bounds, and when the boss lands on it, it damages and flattens them. Initialize must run
 * first, because PlayerCount, Stumbled and GetPositionIndex read Position. A gum bubble from
 * SetGumBubble is swapped for a floor attack when it raises OnGumSpawned. If the boss stumbles
 * onto that floor attack, the server makes the boss groggy and clients clean up and play sounds.
 * Otherwise clients show the stumble effect until ClearStumble runs.
 */
using System;
using LitMotion;
using LitMotion.Extensions;
using Mirror;
using R3;
using UnityEngine;
using UnityEngine.Serialization;
using System.Linq;

namespace Prototype.Boss.StumbleBoss
{
    public class GroundArea : NetworkBehaviour
    {
        [SerializeField]
        private SpriteRenderer stumbleEffect;

        [FormerlySerializedAs("_targetAngle")]
        [SerializeField]
        private float targetAngle;
        
        protected StumbleMapPosition Position;
        public float TargetAngle => targetAngle;

        /// <summary>
        /// Bounds.Contains tests all three axes, so a player's z must also fall inside the bounds.
        /// </summary>
        public int PlayerCount => PlayerManager.Players
            .Count(x => !x.Player.IsDead && Position.Bounds.Contains(x.Player.transform.position));

        GumItem _gumBubbleItem;
        GumFloorAttack _gumFloorAttack;
        /// <summary>
        /// Set by Stumbled and cleared only by CleanUp.
        /// </summary>
        bool _hasBoss;

        /// <summary>
        /// True while either the bubble or the floor attack stage exists.
        /// </summary>
        public bool HasGum => _gumBubbleItem != null || _gumFloorAttack != null;
        public bool HasBoss => _hasBoss;

        protected StumbleBoss Boss;

        public void Initialize(StumbleMapPosition position, StumbleBoss boss)
        {
            Boss = boss;
            Position = position;
        }

        /// <param name="damage"> 플레이어에게 가할 데미지 </param>
        public bool Stumbled(StumbleBoss boss, float damage)
        {
            _hasBoss = true;

            var playersInArea = PlayerManager.Players.Select(x => x.Player)
                .Where(x => !x.IsDead);
            var hit = false;
            foreach (var player in playersInArea)
            {
                if (!Position.Bounds.Contains(player.transform.position)) continue;

                hit = true;

                // Damage is applied on the server only. The roll cancel and the flattened effect
                // below run wherever Stumbled is called.
                if (isServer)
                    player.TakeDamage(new AttackEventBuilder(boss.CurrentEntity, damage)
                        .SetDamageType(DamageType.IgnoreRolling).Build());

                player.PlayerRoll.CancelRoll();

                player.LastingEffectHolder.Add(new LastingEffects.FlattenedEffect(boss.CurrentEntity, 2.5f));
            }

            // Landing on a gum floor attack skips the stumble visuals and returns whether any
            // player was hit, the same as the other path.
            if (_gumFloorAttack != null)
            {
                if (NetworkServer.active)
                {
                    boss.GoGoGroggy();
                }
                
                RpcCleanUp();
                RpcPlayGroggySound();
                return hit;
            }
            else
            {
                // _hasBoss stays true after this until ClearStumble or CleanUp runs.
                RpcStumble(true);
            }

            return hit;
        }

        [ClientRpc]
        void RpcPlayGroggySound()
        {
            MonoSingleton<SoundManager>.Instance.PlaySound(new SoundData()
            {
                SoundEnum = SoundEnum.Skrr_Groggy,
                Position = transform.position,
                Volume = 1,
                MinDistance = 0.2f,
                MaxDistance = 30f
            });

            MonoSingleton<SoundManager>.Instance.PlaySound(new SoundData()
            {
                SoundEnum = SoundEnum.Stumble_StumbleGum,
                Position = transform.position,
                Volume = 1,
                MinDistance = 0.2f,
                MaxDistance = 30f
            });
        }
        
        [ClientRpc]
        void RpcCleanUp()
        {
            CleanUp();
        }

        public void ClearStumble()
        {
            RpcStumble(false);
        }
        
        [ClientRpc]
        void RpcStumble(bool onOff)
        {
            if (onOff)
            {
                MonoSingleton<ShakeCamera>.Instance.GoShake(2.5f, 0.5f);

                stumbleEffect.enabled = true;
                // Animates the material's _Progress value from 0 to 1 over 0.25 with OutSine
                // easing.
                LMotion.Create(0f, 1f, 0.25f)
                    .WithEase(Ease.OutSine)
                    .BindToMaterialFloat(stumbleEffect.material, "_Progress");

                // Lava areas subclass this component and also reveal lava when stumbled on.
                if (this is Variation.LavaGroundArea lavaGroundArea)
                {
                    lavaGroundArea.ShowLava();
                }
            }
            else
            {
                CleanUp();
            }
        }

        public void SetGumBubble(GumItem gumBubble)
        {
            gumBubble.gameObject.SetActive(true);
            _gumBubbleItem = gumBubble;
            _gumBubbleItem.OnGumSpawned += OnGumSpawned;
        }

        /// <summary>
        /// Maps corners to sprite indices: (-1, 1) gives 0, (1, 1) gives 1, (-1, -1) gives 2 and
        /// (1, -1) gives 3. Any other position falls back to 0.
        /// </summary>
        int GetPositionIndex()
        {
            // x : -1(왼) 1(오른)
            // y : -1(아래) 1(위)
            if (Position.X == -1 && Position.Y == 1) return 0;
            if (Position.X == 1 && Position.Y == 1) return 1;
            if (Position.X == -1 && Position.Y == -1) return 2;
            if (Position.X == 1 && Position.Y == -1) return 3;

            // Default
            return 0;
        }
        
        void OnGumSpawned(GumFloorAttack floorAttack)
        {
            if (_gumBubbleItem != null)
            {
                // Unsubscribing first ensures that the bubble raising the event again cannot
                // re-run this handler after ownership has passed to the floor attack.
                _gumBubbleItem.OnGumSpawned -= OnGumSpawned;
            }
            _gumBubbleItem = null;
            _gumFloorAttack = floorAttack;
            var index = GetPositionIndex();
            _gumFloorAttack.SetSpriteByIndex(index);
        }

        public void CleanUp()
        {
            // The bubble goes back to the network pool and the floor attack to the local pool, and
            // each field is cleared so HasGum becomes false.
            if (_gumBubbleItem != null)
            {
                _gumBubbleItem.OnGumSpawned -= OnGumSpawned;
                NetworkPoolManager.Release(_gumBubbleItem);
                _gumBubbleItem = null;
            }

            if (_gumFloorAttack != null)
            {
                PoolManager.Release(_gumFloorAttack);
                _gumFloorAttack = null;
            }

            // Hiding the effect and clearing _hasBoss makes HasBoss read false until the next
            // Stumbled.
            stumbleEffect.enabled = false;
            _hasBoss = false;
        }

        public override bool Weaved()
        {
            return true;
        }
    }
}
