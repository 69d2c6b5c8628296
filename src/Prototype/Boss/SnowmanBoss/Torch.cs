/*
 * Holds a melting radius that shrinks every physics step and, while it stays above minRange,
 * lowers the freezing stack of each player inside it and syncs the new stack to clients.
 * ResetRange refills the radius to maxRange, and the range and fire visuals follow the value
 * through a reactive subscription.
 */
using Mirror;
using R3;
using UnityEngine;
using System.Linq;

namespace Prototype.Boss.SnowmanBoss
{
    public class Torch : ItemEventBehaviour
    {
        [SerializeField] private float meltStrength = 2f;
        [SerializeField, Range(0, 10)] private float maxRange = 5f;
        [SerializeField, Range(0, 10)] private float minRange = .4f;
        [SerializeField] private float stoppingSpeed = 1f;
        
        [SerializeField] private GameObject rangeObject;
        [SerializeField] private GameObject fireObject;
        
        private readonly ReactiveProperty<float> _currentRange = new(0);

        protected override void Awake()
        {
            base.Awake();
            _currentRange.DistinctUntilChanged().Subscribe(x =>
            {
                // The visual diameter is twice the radius, capped at maxRange times 2; both
                // objects hide once the radius drops below minRange.
                var scale = Mathf.Clamp(_currentRange.Value * 2, 0, maxRange * 2);
                rangeObject.transform.localScale = new Vector3(scale, scale, scale);
                rangeObject.SetActive(_currentRange.Value >= minRange);
                fireObject.SetActive(_currentRange.Value >= minRange);
            }).AddTo(this);
        }

        public void ResetRange()
        {
            _currentRange.Value = maxRange;
        }

        private void FixedUpdate()
        {
            Fireplace.UpdateTorchesInRange(this);
            // The radius decays by stoppingSpeed per second and never below 0: from 5 at speed 1
            // it reaches the default 0.4 after 4.6 seconds.
            _currentRange.Value = Mathf.Max(0, _currentRange.Value - Time.fixedDeltaTime * stoppingSpeed);
            if (_currentRange.Value <= minRange) return;
            foreach (var player in PlayerManager.Players.Select(x => x.Player))
            {
                // The negated All is true when the player is among the targets in range; players
                // without a freezing effect are skipped.
                if (!EntityManager.GetAttackTargetsInRange(EntityType.Player, _currentRange.Value,
                        transform.position).All(x => x != player))
                {
                    var effect = player.LastingEffectHolder.GetEffect<LastingEffects.FreezingEffect>();
                    if (effect == null) continue;
                    effect.CurrentStack.Value -= Time.fixedDeltaTime * meltStrength;
                    player.LastingEffectHolder.RpcSyncFreezingStack(effect.CurrentStack.Value);
                }
            }
        }
    }
}
