/*
 * Item enemy that hides when a player comes near. The server checks the nearest player distance
 * every frame, toggles the hiding animation and a slowing move-speed modifier on each change, and
 * eases a slow-walk animator float toward 1 or 0. Damage is fixed while intact, and a hit that
 * would drop health to zero breaks the crate instead, which ends hiding.
 */
using Mirror;
using UnityEngine;

// ReSharper disable once CheckNamespace
public class CrateEnemy : ItemEnemy
{
    private int _isHidingHash = Animator.StringToHash("IsHiding");
    private int _isSlowWalkingHash = Animator.StringToHash("IsSlowWalking");

    private CustomNetworkAnimator _customNetworkAnimator;

    private float _curSlowWalkSpeed;
    private bool _isHiding;
    /// <summary>
    /// Last state passed to OnHide, so the animator and modifier change only on transitions.
    /// </summary>
    private bool _prevIsHiding;

    [SerializeField]
    protected float BarrelMoveSpeedRatio = 0.2f;
    [SerializeField]
    protected float HideDistance = 1f;
    protected StatModifierFix SpeedStatModifierFix;
    
    public override void OnSpawned()
    {
        _prevIsHiding = false;
        _isHiding = false;
        base.OnSpawned();
    }

    protected override void Awake()
    {
        base.Awake();
        _customNetworkAnimator = GetComponentInChildren<CustomNetworkAnimator>();
    }

    public override void OnDespawned()
    {
        base.OnDespawned();
    }

    public override void OnStartServer()
    {
        base.OnStartServer();
    }

    private void Update()
    {
        if (!NetworkServer.active)
        {
            return;
        }
        if (IsBreak == false)
        {
            // If there are no players, the distance stays at float.MaxValue and the crate never
            // hides.
            var closeDistance = float.MaxValue;

            foreach (var player in PlayerManager.Players)
            {
                var distance = Vector2.Distance(player.transform.position, transform.position);
                if (distance < closeDistance)
                {
                    closeDistance = distance;
                }
            }

            _isHiding = closeDistance < HideDistance;
            OnHide(_isHiding);
            // Eases with factor deltaTime × 5, e.g. about 0.083 at 60 fps, so going from 0 toward
            // 1 gives 0.083 after one frame.
            _curSlowWalkSpeed = Mathf.Lerp(_curSlowWalkSpeed, _isHiding ? 1 : 0, Time.deltaTime * 5);
            _customNetworkAnimator.SetFloat(_isSlowWalkingHash, _curSlowWalkSpeed);
        }
    }

    /// <summary>
    /// While intact, crits are cleared and damage becomes 1 when hiding, 3 otherwise.
    /// </summary>
    protected override void AttackPreProcessor(AttackEvent attackEvent)
    {
        if (IsBreak == false)
        {
            attackEvent.isCritical = false;
            if (_isHiding)
            {
                attackEvent.damage = 1f;
            }
            else
            {
                attackEvent.damage = 3f;
            }
        }
                
        // With Health 2 and damage 3, 2 − 3 = −1 ≤ 0, so the hit is cancelled and the crate breaks
        // instead of losing health; once IsBreak is set, this and the override above are skipped.
        if (LivingEntity.Health - attackEvent.damage <= 0f && IsBreak == false)
        {
            attackEvent.isProcessable = false;
            IsBreak = true;
            SetActiveBarrel(false);
            OnBreakItem();
        }
    }

    private void OnHide(bool isHiding)
    {
        if (_prevIsHiding == isHiding)
        {
            return;
        }
        
        _customNetworkAnimator.SetBool(_isHidingHash, isHiding);
        
        // A new modifier is taken from the speed at the moment hiding starts; leaving hiding
        // removes that stored instance.
        if (isHiding)
        {
            SpeedStatModifierFix = new StatModifierFix(this, LivingEntity.Stat.MoveSpeed.Value * BarrelMoveSpeedRatio);
            LivingEntity.Stat.MoveSpeed.AddStatModifier(SpeedStatModifierFix);
        }
        else
        {
            LivingEntity.Stat.MoveSpeed.RemoveStatModifier(SpeedStatModifierFix);
        }
        _prevIsHiding = isHiding;
    }

    protected override void OnBreakItem()
    {
        base.OnBreakItem();

        // Forces the not-hiding path, so a crate broken while hiding loses its slowdown and hiding
        // animation.
        _isHiding = false;
        OnHide(_isHiding);
        _customNetworkAnimator.SetFloat(_isSlowWalkingHash, 0f);
    }
}
