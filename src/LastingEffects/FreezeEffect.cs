/*
 * Freezes an entity with no time limit. On the server it zeroes move speed with a multiplicative
 * modifier and runs a per-frame update that lands a 3-point attack every 0.5 s. For players it
 * also starts a wriggle whose stop callback removes the effect. On clients it cancels item tweens
 * and marks the player Frozen. On removal it plays an ice-break sound and effect, stops a
 * still-running local wriggle and spawns a pooled eraser. Server removal also drops any
 * FreezingEffect stack to zero.
 */
using Helpers;
using CyvaVan.Data;
using CyvaVan.Util;
using Mirror;
using UnityEngine;

namespace LastingEffects
{
    public class FreezeEffect : LastingEffect
    {
        private const float TickDelay = 0.5f;

        private readonly LazyResource<GameObject> _eraser = new("Eraser");
        private readonly LazyAddressable<GameObject> _iceBreakEffect = new("IceBreakEffect");
        /// <summary>
        /// A multiplier of 0 on MoveSpeed. Both constructors create it, so OnCmdRemove removes the
        /// same instance that OnCmdApply added.
        /// </summary>
        private readonly StatModifierMultiplicative _speedReduction;
        private float _timer;

        public FreezeEffect()
        {
            _speedReduction = new StatModifierMultiplicative(this, 0f);
        }

        public FreezeEffect(Entity attacker)
        {
            _speedReduction = new StatModifierMultiplicative(this, 0f);
            // With an infinite duration the effect ends only when something removes it, such as
            // the wriggle stopping or FreezingEffect's negative-stack branch.
            SetParameters(Database.Search<Data.StatusEffect>("StatusEffect_Freeze_38"), attacker, float.PositiveInfinity,
                null);
        }

        public override void OnCmdApply()
        {
            if (Holder == null) return;
            // Starting the timer at TickDelay makes the first damage tick happen on the first
            // server update instead of 0.5 s later.
            _timer = TickDelay;
            Holder.Entity.Stat.MoveSpeed.AddStatModifier(_speedReduction);


            if (Holder.Entity is Player player)
            {
                player.PlayerObjectController.VisualController.AddVisualState(VisualState.Freeze, this);
                // When the wriggle stops, OnStopWriggle removes this effect from the player.
                player.PlayerWriggle.StartWriggle(
                    new WriggleInfo
                    {
                        WriggleTimeRatio = 0.02f,
                        PlayerWriggleStrength = 0.04f,
                        CameraRatio = 0.7f,
                        OrthographicSizeValue = 5f,
                        TargetYOffsetValue = 2f,
                        IsNoNeedHeld = true,
                        IsSweating = false
                    }, OnStopWriggle);
            }

            // The per-frame damage loop is bound to RemoveCancelToken so it is tied to this
            // effect's lifetime.
            UpdateEventHelper.Create(OnUpdate, cancellationToken: RemoveCancelToken);
        }

        private void OnStopWriggle()
        {
            if (Holder == null) return;
            if (Holder.Entity is Player)
                Holder.Remove(this);
        }

        public override void OnCmdRemove()
        {
            if (Holder == null) return;
            Holder.Entity.Stat.MoveSpeed.RemoveStatModifier(_speedReduction);

            if (Holder.Entity is Player player)
                player.PlayerObjectController.VisualController.RemoveBySource(this);

            var freezing = Holder.GetEffect<FreezingEffect>();
            if (freezing != null)
                freezing.CurrentStack.Value = 0;
        }

        public override void OnRpcApply()
        {
            if (Holder == null) return;
            base.OnRpcApply();
            if (Holder.Entity is not Player player) return;
            player.Item.CancelItemTween();
            player.State.AddStateCondition(PlayerState.Frozen);
        }

        public override void OnRpcRemove()
        {
            if (Holder == null) return;
            base.OnRpcRemove();
            if (Holder.Entity is Player player)
            {
                player.State.RemoveStateCondition(PlayerState.Frozen);
                MonoSingleton<SoundManager>.Instance.PlaySound(new SoundData
                    {
                        SoundEnum = SoundEnum.Snowman_FreezeBreak,
                        Position = player.CenterPos,
                        Volume = 1f,
                        MinDistance = 0.2f,
                        MaxDistance = 30f
                    });
                NetworkSingleton<EffectManager>.Instance.CreateEffect(_iceBreakEffect, Holder.Entity.transform.position);

                // Only the local player's wriggle is stopped, and only while it is still running.
                // This lets a removal that did not come from the wriggle still end it.
                if (player is { isLocalPlayer: true } && player.PlayerWriggle is { IsWriggling: true })
                    player.PlayerWriggle.StopWriggle();
            }

            // The eraser is just to erase broken ice trace.
            var eraser = PoolManager.Get<GameObject>(_eraser.Value, Holder.Entity.transform.position,
                Quaternion.identity);
            // The pooled eraser is released back to the pool after 1 second.
            PoolManager.Release(eraser, 1f);
        }

        /// <summary>
        ///     Deals damage to the frozen entity every 0.5 seconds.
        /// </summary>
        private void OnUpdate()
        {
            if (!NetworkServer.active) return;
            if (Holder == null) return;
            // Accumulates frame time until a full TickDelay has passed before any damage is dealt.
            if (_timer < TickDelay)
            {
                _timer += Time.deltaTime;
                return;
            }

            // The attack carries zero knockback time, a zero direction and the ignore-effect flag.
            Holder.Entity.TakeDamage(new AttackEventBuilder(Caster, 3f)
                .SetKnockBackTime(0)
                .SetDirection(Vector2.zero)
                .SetIgnoreEffect(true)
                .Build());
            // Subtracting instead of resetting keeps leftover time: a timer of 0.53 becomes 0.03,
            // so ticks stay 0.5 s apart on average.
            _timer -= TickDelay;
        }
    }
}
