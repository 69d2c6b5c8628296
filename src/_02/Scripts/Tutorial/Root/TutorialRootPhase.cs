/*
 * Top-level tutorial queue: it runs its serialized phases, keeps the local player from dropping to
 * half health, and publishes the currently running UI child phase through RunningChild.
 */
using CyvaVan.Data;
using R3;
using UnityEngine;

namespace _02.Scripts.Tutorial.Root
{
    public class TutorialRootPhase : PrefilledPhaseQueue, IRootPhase, IUIPhase
    {
        [SerializeField] private string phaseName = "Phase_TutorialRootPhase";
        
        public ReactiveProperty<Phase> RunningChild { get; } = new (null);
        public string RootPhaseName => phaseName;

        protected override void OnStartPhase()
        {
            base.OnStartPhase();
            
            // 체력이 50% 이하로 떨어지면 체력(9999)을 회복시킴
            LocalPlayer.Player.OnServerDamageTaken += OnServerDamageTaken;
        }

        private static void OnServerDamageTaken(AttackEvent attackEvent)
        {
            float damage = attackEvent.damage;
            float newHealth = LocalPlayer.Player.Health - damage;
            float limitHealth = LocalPlayer.Player.Stat.MaxHealth.Value / 2f;
            
            // Example: a max health of 100 gives a limit of 50. A player at 60 taking 15 damage
            // would reach 45, so the 9999 heal is applied.
            if (newHealth <= limitHealth)
            {
                LocalPlayer.Player.TakeHeal(new HealEvent(LocalPlayer.Player, 9999f,
                    HealEventTypes.DefaultHeal));
            }
        }

        protected override void OnEndPhase()
        {
            base.OnEndPhase();
            LocalPlayer.Player.OnServerDamageTaken -= OnServerDamageTaken;
        }

        protected override void ChildPhaseStarted(Phase phase)
        {
            // Only children that implement IUIPhase are published. Others leave RunningChild
            // unchanged.
            if (phase is not IUIPhase)
                return;
            
            RunningChild.Value = phase;
        }

        protected override void ChildPhaseEnded(Phase phase)
        {
            // RunningChild is cleared only when the ended child is the one published, so a non-UI
            // child ending never clears it.
            if (RunningChild.CurrentValue != phase)
                return;
            
            RunningChild.Value = null;
        }
    }
}
