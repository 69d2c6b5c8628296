/*
 * Tracks a freezing stack on an entity, normally between 0 and MaxStack. Each change of the
 * reactive CurrentStack sets one of five move-speed steps, updates the player's freezing visual
 * and is synced to clients. On the server a per-frame update melts 0.3 per second once 1.5 s pass
 * without an increase. While a FreezeEffect is present, the melted amount becomes wriggle boost. A
 * stack above MaxStack adds a FreezeEffect and clamps back to MaxStack; a negative stack removes
 * both effects.
 */
using Helpers;
using CyvaVan.Data;
using Mirror;
using Mirror.Components;
using R3;
using UnityEngine;

namespace LastingEffects
{
    public class FreezingEffect : LastingEffect
    {
        public const float MaxStack = 4f;

        private const float DecayDelay = 1.5f; // 꽉 차기 전에 녹기 시작하는 딜레이
        private const float DecayRate = 0.3f; // 초당 녹는 값

        public readonly ReactiveProperty<float> CurrentStack = new(0f);
        private readonly StatModifierMultiplicative _speedReduction;

        /// <summary>
        /// Move-speed multipliers for steps 0 to 4. The index is floor(stack / 4 × 4), clamped to
        /// 0..4. So stack 0 gives 0.6, 2.5 gives index 2 (0.3), and 4 gives 0.1.
        /// </summary>
        private float[] moveSpeedRatio = { 0.6f, 0.4f, 0.3f, 0.2f, 0.1f };

        private VisualFreezing _visualFreezing;

        private float _decayTimer;

        /// <summary>
        /// The last stack StackChanged saw, compared with the new value to detect increases.
        /// </summary>
        private float _prevStack;

        private const float WriggleBoostPerStack = 0.2f;

        #region Constructor

        public FreezingEffect()
        {
            CurrentStack.Subscribe(OnStackChangedClient);

            // The server handler is attached only if the server is active at construction. An
            // instance built on a pure client never recomputes speed.
            if (NetworkServer.active)
                CurrentStack.Subscribe(StackChanged);

            // Starts at 1, meaning no slowdown, until the first server stack change sets a step
            // value.
            _speedReduction = new StatModifierMultiplicative(this, 1f);
        }

        public FreezingEffect(Entity attacker)
        {
            CurrentStack.Subscribe(OnStackChangedClient);

            if (NetworkServer.active)
                CurrentStack.Subscribe(StackChanged);

            _speedReduction = new StatModifierMultiplicative(this, 1f);

            SetParameters(Database.Search<Data.StatusEffect>("StatusEffect_Freezing_19"), attacker, float.PositiveInfinity,
                null);
        }

        #endregion

        #region On Stack Changed

        /// <summary>
        /// Stack 변화 시 호출되는 함수
        /// </summary>
        /// <remarks>
        /// Client
        /// </remarks>
        /// <param name="stack">Stack</param>
        private void OnStackChangedClient(float stack)
        {
            // On a host, StackChanged already calls UpdateVisuals, so this returns to avoid doing
            // the work twice.
            if (NetworkServer.active) return;

            if (Holder == null) return;

            UpdateVisuals(stack);
        }

        /// <summary>
        /// Stack 변화 시 호출되는 함수
        /// 원래라면 Stack Changed Server, Rpc 함수로 나눠야 하지만 Client 호출 함수 내부에 NetworkServer.active를 넣기 애매해서 이렇게 처리함.
        /// </summary>
        /// <remarks>
        /// Server
        /// </remarks>
        /// <param name="stack">Stack</param>
        [Server]
        private void StackChanged(float stack)
        {
            if (!NetworkServer.active) return;
            if (Holder == null) return;
            if (Caster == null) return;

            // Any increase restarts the melt delay. Decreases, including the decay itself, leave
            // the timer running.
            if (stack > _prevStack)
                _decayTimer = 0f;
            _prevStack = stack;

            var stateIndex =
                Mathf.Clamp(Mathf.FloorToInt(stack / MaxStack * (moveSpeedRatio.Length - 1)), 0,
                    moveSpeedRatio.Length - 1);

            _speedReduction.Value = moveSpeedRatio[stateIndex];
            Holder.Entity.Stat.MoveSpeed.Refresh();

            UpdateVisuals(stack);

            // The sync is sent before the threshold checks, so clients briefly receive a value
            // above MaxStack or below 0 before it is corrected.
            NetworkSingleton<LastingEffectManager>.Instance.RpcSyncFreezingStack(Id, stack);
            // Freezing 제거
            if (stack < 0)
            {
                // Only a negative value reaches here. OnServerUpdate clamps at 0, so this needs a
                // caller that sets a negative stack to clear both freezing and any active freeze.
                var freezeEffect = Holder.GetEffect<FreezeEffect>();
                if (freezeEffect is not null) Holder.Remove(freezeEffect);
                Holder.Remove(this);
            }

            // Freeze 발동
            else if (stack > MaxStack)
            {
                // Setting the value back to MaxStack re-enters this method with stack 4, which
                // takes neither branch. Because 4 is lower than the previous value, the decay
                // timer is not reset.
                Holder.Add(new FreezeEffect(Caster));
                CurrentStack.Value = MaxStack;
            }
        }

        #endregion

        private void UpdateVisuals(float stack)
        {
            if (Holder == null) return;
            var stateIndex =
                Mathf.Clamp(Mathf.FloorToInt(stack / MaxStack * (moveSpeedRatio.Length - 1)), 0,
                    moveSpeedRatio.Length - 1);

            if (Holder.Entity is not Player player) return;
            player.PlayerObjectController.VisualController.AddVisualState(VisualState.Freezing, this);

            // The visual is looked up after its state is added. The ratio RPC is only sent from
            // the server, so pure clients just add the visual state.
            _visualFreezing = player.PlayerObjectController.VisualController.GetVisualObject(VisualState.Freezing) as VisualFreezing;
            if (_visualFreezing is not null && NetworkServer.active)
                _visualFreezing.RpcSetFreezeRatio(stateIndex);
        }

        public override void OnCmdApply()
        {
            if (Holder == null) return;
            Holder.Entity.Stat.MoveSpeed.AddStatModifier(_speedReduction);
            // The decay loop is bound to RemoveCancelToken, like FreezeEffect's damage loop.
            UpdateEventHelper.Create(OnServerUpdate, cancellationToken: RemoveCancelToken);
        }

        /// <summary>
        /// 시간에 따라 Stack을 감소시킵니다.
        /// </summary>
        /// <remarks>
        /// Server
        /// </remarks>
        [Server]
        private void OnServerUpdate()
        {
            if (!NetworkServer.active) return;
            if (Holder == null) return;

            _decayTimer += Time.deltaTime;

            // After an increase nothing melts for 1.5 s. After that, each frame removes 0.3 ×
            // deltaTime, which is 0.005 at 60 fps.
            if (_decayTimer < DecayDelay) return;

            float before = CurrentStack.Value;
            CurrentStack.Value = Mathf.Max(0, CurrentStack.Value - DecayRate * Time.deltaTime);
            
            // Measured after the clamp at 0, so an empty stack yields 0 and sends no boost.
            float removedStack = before - CurrentStack.Value;

            if (removedStack > 0 && Holder.GetEffect<FreezeEffect>() is not null)
            {
                if (Holder.Entity is Player player)
                    player.PlayerWriggle.TargetAddWriggleBoost(player.connectionToClient, removedStack * WriggleBoostPerStack);
            }
        }

        public override void OnCmdRemove()
        {
            if (Holder == null) return;
            Holder.Entity.Stat.MoveSpeed.RemoveStatModifier(_speedReduction);

            if (Holder.Entity is not Player player) return;

            var visualFreezing = player.PlayerObjectController.VisualController.GetVisualObject(VisualState.Freezing) as VisualFreezing;

            // The visual's own RPC removal runs before this effect is cleared as a visual source.
            if (visualFreezing is not null)
                visualFreezing.RpcRemove();
            player.PlayerObjectController.VisualController.RemoveBySource(this);
        }

        public override void OnRpcApply()
        {
            base.OnRpcApply();
        }

        public override void OnRpcRemove()
        {
            base.OnRpcRemove();
        }
    }
}
