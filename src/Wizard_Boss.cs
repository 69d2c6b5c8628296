/*
 * Wizard boss that owns the metal barrel list its barrel skills use, a tweened 2D light, and an
 * open-head state. A damage pre-processor stuns the boss for 0.5 seconds and stops BeforeSkill
 * whenever a Player hits it while the head is open. CanUseSkill lets a barrel skill run only while
 * the barrel count lies in that skill's range. On death every listed barrel explodes through a
 * client RPC, and a reset closes the head and empties the list.
 */
using FenveRel.EagleShooter.Monster;
using System.Collections.Generic;
using DG.Tweening;
using KBNetwork.Pooling;
using KBNetwork.SingletonObject;
using Mirror;
using UnityEngine;
using UnityEngine.Rendering.Universal;

public class Wizard_Boss : BossBase
{
    [SerializeField]
    private Light2D _light2D;

    private Wizard_Move _wizardMove;

    private Tween _lightTween;

    private bool _isHeadOpen;

    [SerializeField]
    private List<ParticleSystem> _deadParticles = new List<ParticleSystem>();
    [SerializeField]
    private GameObject _explosionEffect;
    
    /// <summary>
    /// Shared with the barrel skills, which read, shrink or clear it; its count decides which of
    /// those skills CanUseSkill allows.
    /// </summary>
    public List<Transform> MetalBarrelList = new List<Transform>();

    private static readonly int MoveHash = Animator.StringToHash("Move");
    private static readonly int IdleHash = Animator.StringToHash("Idle");
    private static readonly int OpenHeadHash = Animator.StringToHash("OpenHead");

    protected override void Awake()
    {
        base.Awake();
        _wizardMove = GetComponent<Wizard_Move>();
        _wizardMove.OnMoveStateChanged += OnMoveStateChanged;
        // Damage passes through OnTakeDamage first, so the open-head check runs on each hit.
        CurrentEntity.TakeDamagePreProcessor.AddPreProcessor(OnTakeDamage, true);
    }

    private void OnTakeDamage(AttackEvent attackEvent)
    {
        if (_isHeadOpen)
        {
            if (attackEvent.attacker is Player player)
            {
                // Only Player attackers trigger the stun and the skill stop; other attackers deal
                // damage with no extra effect.
                CurrentEntity.LastingEffectHolder.Add(new LastingEffects.StunEffect(player, 0.5f));
                BeforeSkill.StopSkill();
            }
        }
    }

    public override void OnDead(AttackEvent attackEvent)
    {
        base.OnDead(attackEvent);
        SpawnDeadParticles();
        // The RPC runs once per barrel, and each call carries that barrel's Transform.
        MetalBarrelList.ForEach(barrel => RpcExplodeBarrel(barrel) );
    }
    
    [ClientRpc]
    public void RpcExplodeBarrel(Transform barrel)
    {
        if (barrel == null) return;
        barrel.GetComponentInChildren<SpriteRenderer>().color = Color.white;
        NetworkSingleton<EffectManager>.Instance.CreateEffect(_explosionEffect, barrel.position, Vector2.zero);
        // Every client shows the explosion effect, but only the server returns the barrel to the
        // pool.
        if (NetworkServer.active)
        {
            NetworkPoolManager.Release(barrel.gameObject);
        }
    }

    [ClientRpc]
    private void SpawnDeadParticles()
    {
        _deadParticles.ForEach(particle => particle.Play());
    }

    protected override bool CanUseSkill(BossSkillHolder skillHolder)
    {
        if (skillHolder is IWizard_Barrel_Condition barrelCondition)
        {
            // With min 15 and max 100, 14 or 100 barrels make this false, and 15 to 99 fall
            // through to the base check; skills without the interface skip this test.
            if (MetalBarrelList.Count < barrelCondition.MinBallelCount ||
                MetalBarrelList.Count >= barrelCondition.MaxBallelCount)
            {
                return false;
            }
        }

        return base.CanUseSkill(skillHolder);
    }

    private void OnMoveStateChanged(bool value)
    {
        BossAnimator.SetBool(MoveHash, value);
    }

    [ClientRpc]
    public void SetLightIntensity(float value, float duration)
    {
        // Kills any running light tween first so two tweens never drive the intensity at once; the
        // completion handler clears the field.
        _lightTween?.Kill();
        _lightTween = DOTween.To(() => _light2D.intensity, x => _light2D.intensity = x, value, duration).OnComplete(
            () =>
            {
                _lightTween = null;
            });
    }

    /// <summary>
    /// Returns the boss to idle: it fades the light to 0 over 1 s and closes the head, which ends
    /// the stun window.
    /// </summary>
    protected void WhenSkillEnd()
    {
        BossAnimator.SetTrigger(IdleHash);
        SetLightIntensity(0f, 1f);
        OpenHead(false);
    }

    public void OpenHead(bool value)
    {
        _isHeadOpen = value;
        BossAnimator.SetBool(OpenHeadHash, _isHeadOpen);
    }

    protected override void ResetBoss()
    {
        base.ResetBoss();
        OpenHead(false);
        // The list is emptied without releasing its barrels.
        MetalBarrelList.Clear();
    }
}
