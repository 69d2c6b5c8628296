using R3;
using UnityEngine;

namespace Monster.BOSS
{
    /// <summary>
    /// A force shield round a boss: while IsActive, every hit on the boss is refused and the shield
    /// is shown.
    /// </summary>
    public class EntityForceShield : MonoBehaviour
    {
        [SerializeField] private GameObject _shieldVisual;
        public readonly ReactiveProperty<bool> IsActive = new(false);
        private LivingEntity _entity;

        private void Awake()
        {
            _entity = GetComponentInParent<LivingEntity>();
            IsActive.Subscribe(this, (isActive, state) => state.OnActiveChanged(isActive)).AddTo(this);
        }

        private void OnActiveChanged(bool isActive)
        {
            if (_shieldVisual != null)
            {
                _shieldVisual.SetActive(isActive);
            }
            if (_entity == null) return;
            _entity.TakeDamagePreProcessor.RemovePreProcessor(Block);
            if (isActive)
            {
                _entity.TakeDamagePreProcessor.AddPreProcessor(Block);
            }
        }

        private static void Block(AttackEvent attackEvent)
        {
            attackEvent.isProcessable = false;
        }
    }
}
