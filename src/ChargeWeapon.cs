/*
 * Tracks one weapon's charge: when it began, how long a full charge lasts and the resulting pull
 * ratio. It tells the owning weapon through events whether the charge started, fired or was
 * cancelled. The weapon calls SetPlayer first, then OnChargeStart when the attack begins, then
 * SetPullMaxTime and OnChargeAniStart as the charge animation starts, and finally OnChargeEnd or a
 * cancel. The pull ratio is set by the local player and relayed over the network so other clients
 * see it.
 */
using UnityEngine;
using Mirror;
using Items;

[PrefabLabel("ChargeWeapon")]
public class ChargeWeapon : NetworkBehaviour
{

    [HideInInspector] public Player Player;
    [HideInInspector] public PlayerAttack PlayerAttack;

    public event System.Action OnChargeStartEvent;
    public event System.Action OnChargeStopEvent;
    public event System.Action OnChargeAttack;
    public event System.Action<bool> OnChargeEvent;
    public event System.Action OnChargeCancelEvent;

    [HideInInspector] public bool IsCharging;

    private float _pullMaxTime = 0.5f;
    public float PullMaxTime => _pullMaxTime;
    private float _pullTime;
    private float _pullRatio;
    public float PullRatio
    {
        get => _pullRatio;
        set
        {
            // Only the owning client writes the ratio. A host broadcasts straight to clients, and
            // a pure client goes through the server command.
            if (IsLocalPlayer)
            {
                _pullRatio = value;

                if (isServer)
                {
                    RpcSetPullRatio(value, PlayerManager.Local.PlayerId);
                    return;
                }
                CmdSetPullRatio(value, PlayerManager.Local.PlayerId);
            }
        }
    }

    [Command(requiresAuthority = false)] void CmdSetPullRatio(float ratio, int playerID, NetworkConnectionToClient sender = null)
    {
        // Rejects ratios sent from any connection other than the one owning this player, and
        // rejects NaN. Other values are clamped to 0..1 before they are relayed.
        if (Player == null || sender != Player.connectionToClient)
        {
            return;
        }
        if (float.IsNaN(ratio))
        {
            return;
        }
        RpcSetPullRatio(Mathf.Clamp01(ratio), playerID);
    }

    [ClientRpc] void RpcSetPullRatio(float ratio, int playerID)
    {
        // The sender already stored the ratio locally, so it skips the echo.
        if (PlayerManager.Local.PlayerId == playerID)
        {
            return;
        }
        _pullRatio = ratio;
    }

    public bool IsNoNeedToFullCharge;
    private bool IsLocalPlayer => Player.isLocalPlayer;

    public void Cancel(object sender, ItemEventArgs e)
    {
        OnChargeCancel();
    }

    public void Cancel(Vector3 vector3)
    {
        OnChargeCancel();
    }

    public void SetPlayer(Player player)
    {
        if (player == null) { return; }

        Player = player;
        PlayerAttack = Player.Attack;

        OnChargeEvent += PlayerAttack.OnChargeStateChange;
        PlayerAttack.ChargeWeapon = this;
        if (IsLocalPlayer)
        {
            CursorManager.Instance.ChargeBarOn();
        }
    }

    public virtual void OnChargeStart()
    {
        IsCharging = true;
        _pullTime = Time.time;
        PlayerAttack.playerAnimation.ResetStopAttack();
        Player.Attack.AttackCount = 1f;
        if (IsLocalPlayer) { 
            CursorManager.Instance.ChargeBar.StartCharge();
        }
    }

    public virtual void OnChargeAniStart()
    {
        OnChargeStartEvent?.Invoke();
        OnChargeEvent?.Invoke(true);
    }

    public virtual void OnChargeEnd()
    {
        if (IsLocalPlayer)
        {
            CursorManager.Instance.ChargeBar.StopCharge();
        }
        // Example: with _pullMaxTime 0.5 and a 0.2 s hold, PullRatio is 0.4 and the unclamped 0.4
        // is below 0.5, so the charge cancels unless IsNoNeedToFullCharge is set. A 0.8 s hold
        // gives a ratio of 1 and fires.
        PullRatio = Mathf.Clamp((Time.time - _pullTime), 0f, _pullMaxTime) / _pullMaxTime;
        IsCharging = false;
        if ((Time.time - _pullTime) / _pullMaxTime < 0.5f && !IsNoNeedToFullCharge)
        {
            OnChargeCancel();
            return;
        }
        // AttackCount 2 marks the charged release, which the weapons' AttackCount == 1 checks then
        // skip.
        Player.Attack.AttackCount = 2f;
        PlayerAttack.playerAnimation.ResetStopAttack();
        PlayerAttack.playerAnimation.ResetAttackTrigger();
        PlayerAttack.playerAnimation.AttackTrigger();
        OnChargeAttack?.Invoke();
        OnChargeStopEvent?.Invoke();
        OnChargeEvent?.Invoke(false);
    }

    public virtual void OnChargeCancel()
    {
        if (IsLocalPlayer)
        {
            CursorManager.Instance.ChargeBar.StopCharge();
        }
        IsCharging = false;
        PlayerAttack.playerAnimation.ResetStopAttack();
        PlayerAttack.StopAttack();
        OnChargeStopEvent?.Invoke();
        OnChargeEvent?.Invoke(false);
        OnChargeCancelEvent?.Invoke();
    }
    
    public void SetPullMaxTime(float time)
    {
        _pullMaxTime = time;
        if (IsLocalPlayer)
        {
            CursorManager.Instance.ChargeBar.SetMaxTime(time);
        }
    }

    internal void UnEquip()
    {
        if (IsCharging) {
            OnChargeCancel();
        }
        // Clearing the event drops the PlayerAttack handler added in SetPlayer, so a later
        // SetPlayer adds it once rather than twice.
        OnChargeEvent = null;
        PlayerAttack.ChargeWeapon = null;
        if (IsLocalPlayer)
        {
            CursorManager.Instance.ChargeBarOff();
        }
    }
}
