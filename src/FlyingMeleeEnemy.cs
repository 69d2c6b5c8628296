/*
 * Enemy that spawns airborne, where melee hits miss and melee-typed lasting effects are stripped
 * on clients, and that lands once its target comes within the landing distance. OnSpawned sets the
 * flying flag; Update lifts the sprite and sets the additive animator bool while flying, and on
 * landing clears the flag, switches the monster type to Normal, clears the bool and tweens the
 * sprite back to its offset.
 */
using DG.Tweening;
using LastingEffects;
using UnityEngine;

public class FlyingMeleeEnemy : Enemy
{
    private static readonly int AdditiveAction = Animator.StringToHash("AdditiveAction2");
    [SerializeField] private CustomNetworkAnimator _customNetworkAnimator;
    [SerializeField] private float _landingDistance = 3f;
    private bool _isFlying;

    protected override void Awake()
    {
        base.Awake();
        _customNetworkAnimator = GetComponentInChildren<CustomNetworkAnimator>();
        LivingEntity.LastingEffectHolder.OnClientLastingEffectAdded += OnClientLastingEffectAdded;
    }

    /// <summary>
    /// 서버에서 적용하면 순간 스턴상태가 풀려서 클라이언트에서 삭제.아니면 서버에서 적용하지 말던가 (비추)
    /// </summary>
    private void OnClientLastingEffectAdded(LastingEffect effect)
    {
        // Bitwise test: any effect whose damage type includes the Melee flag is removed while
        // flying.
        if(_isFlying && ((effect.DamageType & DamageType.Melee) != 0))
            LivingEntity.LastingEffectHolder.Remove(effect);
    }

    void Update()
    {
        if (SearchTarget.TargetEntity == null)
            return;

        // Distance is measured in 2D; once landed, the flag stays false until the next spawn.
        if (Vector2.Distance(this.transform.position, SearchTarget.TargetEntity.transform.position) < _landingDistance && _isFlying)
        {
            _isFlying = false;
            monsterType = global::Data.MonsterType.Normal;
            _customNetworkAnimator.SetBool(AdditiveAction, false);
            LivingEntity.SpriteTransform.DOLocalMoveY(LivingEntity.SpriteTransformOffset.y, 0.75f).SetEase(Ease.OutSine);
        }
        else
        {
            // Runs only while flying with the bool unset, so the sprite is snapped 1.7 units above
            // its offset once rather than every frame.
            if (_isFlying && !_customNetworkAnimator.GetBool(AdditiveAction))
            {
                _customNetworkAnimator.SetBool(AdditiveAction, true);
                LivingEntity.SpriteTransform.localPosition = Vector3.up * (LivingEntity.SpriteTransformOffset.y + 1.7f);
            }
        }
    }

    #region Pool
    public override void OnSpawned()
    {
        _isFlying = true;
        base.OnSpawned();
    }

    protected override void AttackPreProcessor(AttackEvent attackEvent)
    {
        // A melee attack on a flying enemy becomes a zero-damage, non-processable, non-critical
        // hit, and a Miss text is shown to the local player at a random offset around the target's
        // center.
        if (_isFlying && ((attackEvent.damageType & DamageType.Melee) != 0))
        {
            attackEvent.damage = 0f;
            attackEvent.isProcessable = false;
            attackEvent.isCritical = false;
            var builder = DisplayTextUtility.GetPreset(TextType.EnemyDamaged).GetBuilder();
            builder = builder.SetText("Miss");
            builder = builder.SetPosition(attackEvent.target.CenterPos + DisplayTextUtility.GetRandomPosition(0.3f, 0.5f, 30f));
            builder.TargetPresetBuild(LocalPlayer.Controller.PlayerId);
        }
    }
    #endregion

    public override bool Weaved()
    {
        return true;
    }
}
