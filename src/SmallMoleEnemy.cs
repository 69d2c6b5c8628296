/*
 * Burrowing enemy that moves with an extra speed modifier and takes no damage until a player comes
 * within the appear distance. On spawn the underground animator bool is set and, on the server, a
 * fixed modifier of current move speed times the multiplier is added. The server Update finds the
 * nearest player each frame; when it is closer than the threshold, the mole appears: the bool is
 * cleared, the next-action trigger fires, the dig effect plays on every client and the speed
 * modifier is removed.
 */
using UnityEngine;
using Mirror;

public class SmallMoleEnemy : Enemy
{
    private static readonly int AdditiveAction2 = Animator.StringToHash("AdditiveAction2");
    private static readonly int AdditiveActionNext = Animator.StringToHash("AdditiveActionNext");
    [SerializeField] private CustomNetworkAnimator _customNetworkAnimator;

    [SerializeField] protected float MoveSpeedMultiplier = 2f;
    [SerializeField] protected float AppearDistance = 3f;
    [SerializeField] private ParticleSystem _digUpEffect;
    
    private bool _isAppeared;
    
    protected StatModifierFix SpeedStatModifierFix;
    
    public override void OnSpawned()
    {
        _isAppeared = false;
        _customNetworkAnimator.SetBool(AdditiveAction2, true);
        // Built from the move speed at spawn: speed 3 with multiplier 2 gives a fixed value of 6.
        SpeedStatModifierFix = new StatModifierFix(this, LivingEntity.Stat.MoveSpeed.Value * MoveSpeedMultiplier);
        if (NetworkServer.active)
            LivingEntity.Stat.MoveSpeed.AddStatModifier(SpeedStatModifierFix);
        
        base.OnSpawned();
    }

    protected override void Awake()
    {
        base.Awake();
        _customNetworkAnimator = GetComponentInChildren<CustomNetworkAnimator>();
        _customNetworkAnimator.SetBool(AdditiveAction2, true);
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
            return;
        
        if (_isAppeared)
            return;
        
        _customNetworkAnimator.SetBool(AdditiveAction2, true);

        // With no players the minimum stays at float.MaxValue, so the mole stays hidden.
        var minDistance = float.MaxValue;

        foreach (var player in PlayerManager.Players)
        {
            var distance = Vector2.Distance(player.transform.position, transform.position);
            if (distance < minDistance)
            {
                minDistance = distance;
            }
        }
        
        // Once true, Update returns early, so OnAppear runs at most once per spawn.
        _isAppeared = minDistance < AppearDistance;
        
        if (minDistance < AppearDistance)
            OnAppear();
    }


    protected override void AttackPreProcessor(AttackEvent attackEvent)
    {
        // Hits before appearing deal 0 damage.
        if (!_isAppeared)
            attackEvent.damage = 0;
    }

    private void OnAppear()
    {
        _customNetworkAnimator.SetBool(AdditiveAction2, false);
        _customNetworkAnimator.SetTrigger(AdditiveActionNext);
        CmdPlayEffect();

        if (NetworkServer.active)
            LivingEntity.Stat.MoveSpeed.RemoveStatModifier(SpeedStatModifierFix);
    }

    /// <summary>
    /// Any client may call this since authority is not required; it relays to every client through
    /// the RPC.
    /// </summary>
    [Command(requiresAuthority = false)]
    private void CmdPlayEffect()
    {
        RpcPlayEffect();
    }

    [ClientRpc]
    private void RpcPlayEffect()
    {
        _digUpEffect.Play();
    }

    public override bool Weaved()
    {
        return true;
    }
}
