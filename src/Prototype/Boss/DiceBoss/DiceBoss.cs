/*
 * A boss that stops moving whenever it uses a skill and keeps one confuse effect per player,
 * removed when a ShotCard skill ends or when the boss dies. Skill start is hooked through
 * OnUseSkillEvent between OnStartClient and OnStopClient. Each skill end unhooks its own handler
 * and resets the translate and attack triggers. Going groggy sets Control.IsGroggy, unhides the
 * entity, plays a sound on every client and waits three seconds before the base groggy logic runs.
 * OnGroggyEnd clears the flag.
 */
using System.Collections.Generic;
using _02.Scripts.UI;
using Cysharp.Threading.Tasks;
using LastingEffects;
using Mirror;
using Prototype.Boss.DiceBoss.Skill;
using UnityEngine;

namespace Prototype.Boss.DiceBoss
{
    public class DiceBoss : BossBase
    {
        [SerializeField] CustomNetworkAnimator animator;
        [SerializeField] StateEventProxy stateEventProxy;
        
        public DiceBossControl Control { get; private set; }

        public StateEventProxy StateEventProxy => stateEventProxy;
        
        /// <summary>
        /// Effects this boss applied, one tracked entry per player; only these are removed on
        /// cleanup.
        /// </summary>
        private readonly Dictionary<Player, ConfuseEffect> _confuseEffects = new();
        
        protected override void Awake()
        {
            base.Awake();
            // Built after base setup so Control can use the animator and proxy from the start.
            Control = new DiceBossControl(this, animator, stateEventProxy);
        }

        protected override void TriggerAwakening()
        {
            base.TriggerAwakening();
            // Awakening triples the animator's attack-speed parameter value to 3.
            BossAnimator.SetFloat(AnimatorHash.AttackSpeed, 3f);
        }

        private void OnUseSkill(BossSkillHolder skill)
        {
            BossMove.StopMove();
            // Subscribed on each use; OnStopSkill unsubscribes again, so handlers do not pile up
            // across uses.
            skill.OnSkillEnd += OnStopSkill;
        }
        
        private void OnStopSkill(BossSkillHolder skill)
        {
            // Only a ShotCard ending lifts confusion; other skills leave applied effects in place.
            if (skill is ShotCard)
            {
                foreach (var p in PlayerManager.Players)
                {
                    if (p == null || p.Player == null) continue;
                    if (_confuseEffects.TryGetValue(p.Player, out var confuseEffect))
                    {
                        p.Player.LastingEffectHolder.Remove(confuseEffect);
                        _confuseEffects.Remove(p.Player);
                    }
                }
            }
            skill.OnSkillEnd -= OnStopSkill;
            animator.ResetTrigger(AnimatorHash.TriggerTranslate);
            animator.ResetTrigger(AnimatorHash.TriggerAttack);
        }

        public void AddConfuseEffect(Player player)
        {
            // Infinite duration, so the effect lasts until removed here on ShotCard end or on
            // death.
            _confuseEffects[player] = new ConfuseEffect(CurrentEntity, float.PositiveInfinity);
            player.LastingEffectHolder.Add(_confuseEffects[player]);
        }

        public override void OnStartClient()
        {
            base.OnStartClient();
            
            OnUseSkillEvent += OnUseSkill;
        }

        public override void OnStopClient()
        {
            base.OnStopClient();
            
            OnUseSkillEvent -= OnUseSkill;
        }

        public override void OnDead(AttackEvent attackEvent)
        {
            base.OnDead(attackEvent);
            
            foreach (var p in PlayerManager.Players)
            {
                if (p == null || p.Player == null) continue;
                if (_confuseEffects.TryGetValue(p.Player, out var confuseEffect))
                {
                    p.Player.LastingEffectHolder.Remove(confuseEffect);
                    _confuseEffects.Remove(p.Player);
                }
            }
            // After death the boss is turned to face left.
            BossWatch.SetWatchDir(-UnityEngine.Vector2.right);
        }

        [ClientRpc]
        public override void OnRpcDead(AttackEvent attackEvent)
        {
            base.OnRpcDead(attackEvent);
            BossMove.StopMove();
        }

        public override async UniTask GoGroggy()
        {
            // Set before the three-second wait so Control already treats the boss as groggy during
            // the lead-in.
            Control.IsGroggy = true;
            CurrentEntity.RpcSetIsHide(false, this);
            
            BossWatch.SetWatchDir(UnityEngine.Vector2.left);
            RpcPlayGroggySound();
            // If the boss is destroyed during the wait, the token cancels it and base.GoGroggy is
            // not reached.
            await UniTask.WaitForSeconds(3f, cancellationToken: destroyCancellationToken);
            
            await base.GoGroggy();
        }
        
        [ClientRpc]
        private void RpcPlayGroggySound()
        {
            MonoSingleton<SoundManager>.Instance.PlaySound(new SoundData
            {
                SoundEnum = SoundEnum.Skrr_Groggy,
                AudioType = AudioType.SFX,
                Volume = 0.7f,
                MinDistance = 8f,
                MaxDistance = 30f,
                Position = CurrentEntity.CenterPos,
                IsRandomPitch = false
            });
        }

        protected override void OnGroggyEnd()
        {
            base.OnGroggyEnd();
            Control.IsGroggy = false;
        }

        public void MoveToCenter()
        {
            // Vector2 converts to a Vector3 with z set to 0, so depth is reset as well.
            transform.position = UnityEngine.Vector2.zero;
        }
    }
}
