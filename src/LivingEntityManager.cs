/*
 * Routes networked damage, healing and kills between clients and the server and raises static
 * events for other systems to observe. Damage requests from clients arrive through CmdTakeDamage,
 * and heal requests through TakeHeal. Each is checked against the sender's connection and then
 * handled by the server path. That path broadcasts the raw attack to clients, pre-processes it
 * (pre-processors, criticals, armor), applies it and raises server events. Kill reports a death,
 * counts living players, and respawns every dead player when none remain outside the "GameMerge"
 * scene.
 */
using System;
using System.Linq;
using Mirror;
using UnityEngine;
using UnityEngine.SceneManagement;
using ZLinq;

[SingletonLifeTime(LifeTime.Network)]
public class LivingEntityManager : NetworkSingleton<LivingEntityManager>
{
    public static event Action<IDamageTaker, AttackEvent> OnServerDamageTaken;
    public static event Action<IHealTaker, HealEvent> OnServerHealTaken;
    public static event Action<IDamageTaker, AttackEvent> OnClientDamageTaken;

    [RuntimeInitializeOnLoadMethod]
    private static void Initialize()
    {
        // Every scene load drops all subscribers of these four events, so handlers from a previous
        // scene are not invoked again.
        SceneManager.sceneLoaded += (_, _) =>
        {
            OnServerDamageTaken = null;
            OnServerHealTaken = null;
            OnServerKill = null;
            OnClientDamageTaken = null;
        };
    }

    public static event Action<AttackEvent, int> OnClientKill;

    [Command(requiresAuthority = false)]
    public void CmdTakeDamage(AttackEvent attackEvent, NetworkConnectionToClient sender = null)
    {
        // A client deals damage only for what it owns: its own attacker, or its own entity hit.
        // A forced kill skips the target's defences, so it is taken only for the client's own entity.
        if (attackEvent.target?.connectionToClient != sender
            && (attackEvent.isForceKill || attackEvent.attacker?.connectionToClient != sender)) return;
        TakeDamage(attackEvent);
    }

    [Server]
    public void TakeDamage(AttackEvent attackEvent)
    {
        // The broadcast happens before pre-processing, so clients receive the unmodified event and
        // run PreProcess themselves in RpcTakeDamage.
        RpcTakeDamage(attackEvent);

        if (attackEvent.target is not IDamageTaker damageTaker) return;

        if (!attackEvent.isForceKill)
        {
            // A pre-processor can clear isProcessable, which stops here with no damage applied and
            // no server event raised. A forced kill skips all pre-processing.
            PreProcess(damageTaker, ref attackEvent);
            if (!attackEvent.isProcessable) return;
        }

        ApplyDamage(attackEvent, damageTaker);

        if (attackEvent.target is not IDamageTaker target)
        {
            Debug.LogError(attackEvent.target.name + " is not IDamageTaker");
            return;
        }

        OnServerDamageTaken?.Invoke(target, attackEvent);
    }

    [ClientRpc]
    private void RpcTakeDamage(AttackEvent attackEvent)
    {
        // On a host the server path has already handled this event, so the RPC is ignored there.
        if (NetworkServer.active) return;
        if (attackEvent.target is not IDamageTaker damageTaker) return;
        // Clients repeat the pre-processing on their own copy, so OnClientDamageTaken receives
        // values from a separate run of PreProcess.
        if (!attackEvent.isForceKill) PreProcess(damageTaker, ref attackEvent);

        if (!attackEvent.isProcessable) return;
        OnClientDamageTaken?.Invoke(attackEvent.target as IDamageTaker, attackEvent);
    }

    private static void ApplyDamage(AttackEvent attackEvent, IDamageTaker damageTaker)
    {
        damageTaker.OnTakeDamage(attackEvent);
    }

    /// <summary>
    /// The steps run in this order: attacker pre-processor, target pre-processor, critical scaling,
    /// armor reduction, then the target's second pre-processor. Targets that are not LivingEntity
    /// get only the attacker step.
    /// </summary>
    private static void PreProcess(IDamageTaker damageTaker, ref AttackEvent attackEvent)
    {
        if (attackEvent.attacker is LivingEntity attackerLivingEntity)
            attackerLivingEntity.AttackPreProcessor.Process(attackEvent);


        if (damageTaker is not LivingEntity livingEntity)
            return;

        livingEntity.TakeDamagePreProcessor.Process(attackEvent);

        if (attackEvent.isCritical)
        {
            if (attackEvent.attacker is Player player
                && attackEvent.target is LivingEntity target)
            {
                // The stronger critical path needs a groggy monster, or a stunned non-player-team
                // target.
                if ((target.TryGetLivingEntityComponent(out MonsterStateController monsterStateController)
                     && monsterStateController.HasState(MonsterState.Groggy))
                    || (target.Team != TeamType.Player && target.LastingEffectHolder.HasEffect<LastingEffects.StunEffect>()))
                {
                    var damage = attackEvent.damage;
                    attackEvent.damage *= player.PlayerStat.GetRandomCriticalDamageMultiplier(true);

                    // The event is marked groggy-critical when the multiplier drawn beats
                    // MaxCriticalDamage. For example, 100 damage with a max of 2 and a drawn 2.5
                    // gives 250, which is more than 200.
                    if (damage * player.PlayerStat.MaxCriticalDamage.Value < attackEvent.damage)
                    {
                        attackEvent.isGroggyCritical = true;
                    }
                }
                else
                {
                    attackEvent.damage *= player.PlayerStat.GetRandomCriticalDamageMultiplier();
                }
            }
            else
                attackEvent.damage *= 1.5f;
        }

        // Damage carrying any of these flags bypasses armor. Other damage is reduced in proportion
        // to the armor value out of 100.
        if (!attackEvent.damageType.HasAnyFlag(DamageType.NormalFlame | DamageType.Trait | DamageType.BackBreak |
                                               DamageType.BlueFlame | DamageType.Starvation | DamageType.Toxic
                                               | DamageType.NormalPoison | DamageType.IgnoreArmor))
        {
            attackEvent.damage *= 1 - livingEntity.Stat.Armor.Value / 100;
        }


        livingEntity.SecondTakeDamagePreProcessor.Process(attackEvent);
    }


    public void NotCmdTakeHeal(HealEvent healEvent)
    {
        if (healEvent.Target as IHealTaker is not { } healTaker)
            return;
        if (!healEvent.IsProcessable)
            return;
        ApplyHeal(healEvent, healTaker);
        if (healEvent.Healer is Player { } player)
        {
            // Heal statistics are recorded only in the "GameMerge" scene and only for events
            // flagged for statistics.
            var isGameMerge = SceneManager.GetActiveScene().name == "GameMerge";
            if (isGameMerge && healEvent.IsCalculatedOnStatics)
                GameStatistic.AddScore(player, StatisticType.Heal, healEvent.HealAmount);
        }


        OnServerHealTaken?.Invoke(healTaker, healEvent);
        // Clients are notified after the heal is applied, so the healer's OnHealTarget runs on
        // every client.
        RpcOnHealTarget(healEvent);
    }

    [ClientRpc]
    private void RpcOnHealTarget(HealEvent healEvent)
    {
        if (healEvent.Healer == null)
            return;
        if (healEvent.Healer is LivingEntity livingEntity)
            livingEntity.OnHealTarget(healEvent);
    }

    [Command(requiresAuthority = false)]
    public void TakeHeal(HealEvent healEvent, NetworkConnectionToClient sender = null)
    {
        // A client heals only for what it owns: its own healer, or its own entity healed.
        if (healEvent.Healer?.connectionToClient != sender && healEvent.Target?.connectionToClient != sender) return;
        NotCmdTakeHeal(healEvent);
    }

    private static void ApplyHeal(HealEvent healEvent, IHealTaker healTaker) => healTaker.OnTakeHeal(healEvent);

    public static event Action<AttackEvent> OnServerKill;

    public void Kill(AttackEvent attackEvent)
    {
        if (attackEvent == null) throw new ArgumentNullException(nameof(attackEvent), "AttackEvent cannot be null");

        // A null target is accepted. Only a non-null target that is not a LivingEntity is
        // rejected.
        if (attackEvent.target != null && attackEvent.target is not LivingEntity)
            throw new ArgumentException(attackEvent.target.name + " is not LivingEntity");
        if (NetworkServer.active)
            OnServerKill?.Invoke(attackEvent);

        // The second argument is the number of players still alive after this kill.
        OnClientKill?.Invoke(attackEvent,
            PlayerManager.Players.AsValueEnumerable().Select(x => x.Player).Count(x => !x.IsDead));
        // The revive check runs only for player deaths or kills with no target.
        if (attackEvent.target != null && !attackEvent.target.Data.EntityType.HasFlagNonAlloc(EntityType.Player))
            return;
        if (IsAllPlayersDead)
            ReviveAll();
    }

    public static void ReviveAll(bool isInvincibleEffect = true)
    {
        // The player list is copied to a list before the loop, and each player that is dead is
        // respawned.
        PlayerManager.Players.AsValueEnumerable()
            .Select(x => x.Player)
            .ToList()
            .ForEach(x =>
            {
                if (x.IsDead)
                    x.Respawn();
            });
    }

    public static bool IsAllPlayersDead
    {
        get
        {
            // In "GameMerge" players are never treated as all dead, so Kill never triggers
            // ReviveAll there.
            if (SceneManager.GetActiveScene().name == "GameMerge")
                return false;
            return PlayerManager.Players.AsValueEnumerable().Select(x => x.Player).Count(x => !x.IsDead) < 1;
        }
    }
}
