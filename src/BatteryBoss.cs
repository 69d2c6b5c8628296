/*
 * Runs a battery-themed boss over Mirror networking. The server decides skills, damage and shocks,
 * and the ClientRpc methods replay sounds, strike sprites, range rings and chain lines on every
 * client. Outside groggy the boss sits behind a barrier of extra armor, hiding and invincibility.
 * GoGroggy lowers the barrier, limits the next skills to the battery charge through a counter,
 * then walks the boss to the water gun's plug and pulls it before raising the barrier again.
 * Strikes warn, wait, then shock players, and each shock spreads hop by hop with shrinking range
 * and duration.
 */
using Cysharp.Threading.Tasks;
using Mirror;
using UnityEngine;
using UnityEngine.VFX;

public class BatteryBoss : BossBase
{
    [SerializeField]
    private float _floorAngle = 45f;
    /// <summary>
    /// Vertical squash factor for circular areas drawn on the angled floor, passed to the warning
    /// range and the target search; the default 45 degrees gives cos 45° ≈ 0.707.
    /// </summary>
    public float YRatio => Mathf.Abs(Mathf.Cos(_floorAngle * Mathf.Deg2Rad));
    [SerializeField] private GameObject _lightningPrefab;
    [SerializeField] private float _immuneTextCooldownSec = 1f;
    [SerializeField] private VisualEffect _lightningEffect;

    [SerializeField] private float _shockDuration = 0.5f;
    [SerializeField] private float _chainDelay = 0.15f;
    [SerializeField] private float _damageImmuneTextCooldownSec = 1f;
    /// <summary>
    /// Found or spawned again on every ResetBoss, so it is hidden from the inspector.
    /// </summary>
    [HideInInspector] public RunPathCollector RunPathCollector;
    [SerializeField] private RunPathCollector _runPathCollectorPrefab;
    public GeneratorHoler GeneratorHoler;
    [SerializeField] private float _chainLightningRange = 4f;
    [SerializeField] private LineRenderer _electricLineRendererPrefab;
    [SerializeField] private GameObject _rangeEffectPrefab;
    private bool _immuneTextOnCooldown;
    private bool _damageTextOnCooldown;
    [HideInInspector]
    public BossWaterGun BossWaterGun;
    [HideInInspector]
    public ConsentPlugItem TargetConsent;
    /// <summary>
    /// Counts the skill turns left after a groggy. OnGroggy sets it to 3, SkillSpareEnd lowers it
    /// by one, and while it is above zero CheckSkillCondition lets only the battery charge skill
    /// through.
    /// </summary>
    private int _isGroggyAfterFirstSkill = 0;
    private BoxerDeadMoveProgress _boxerDeadMoveProgress = null;

    [SerializeField] private float _groggyEndFirstDelay = 1f;
    [SerializeField] private float _groggyEndMoveTime = 1f;
    [SerializeField] private float _groggyEndMoveAndWaitTime = 1f;
    [SerializeField] private float _groggyEndLastDelay = 0.5f;

    /// <summary>
    /// Client-side record of the chain lines drawn, keyed by the id of one ChainLightning call, so
    /// that call's lines can be returned to the pool together.
    /// </summary>
    private System.Collections.Generic.Dictionary<NetworkUuid, System.Collections.Generic.List<LineRenderer>> _activeLineRenderers = new();

    public override void OnStartClient()
    {
        base.OnStartClient();
        TriggerBarrier(true);
    }

    /// <summary>
    /// Turning the barrier on adds an armor modifier whose source is this boss, hides the entity
    /// and makes it invincible. Turning it off removes every modifier from that source and reverses
    /// both flags.
    /// </summary>
    private void TriggerBarrier(bool onoff)
    {
        if (onoff)
        {
            CurrentEntity.Stat.Armor.AddStatModifier(new StatModifierAdditive(this, 100, StatOrderType.AdditiveRate));
            // 無敵になる
            CurrentEntity.RpcSetIsHide(true, this);
            CurrentEntity.IsInvincible = true;
        }
        else
        {
            // 無敵解除
            CurrentEntity.Stat.Armor.RemoveStatModifierFromSource(this);
            CurrentEntity.RpcSetIsHide(false, this);
            CurrentEntity.IsInvincible = false;
        }
    }


    [Server]
    private async UniTask StartDamageImmuneTextCooldown()
    {
        await UniTask.WaitForSeconds(_damageImmuneTextCooldownSec, false, PlayerLoopTiming.Update, LifetimeCancellationToken);
        _damageTextOnCooldown = false;
    }

    /// <summary>
    /// Finds the scene's RunPathCollector, or takes one from the pool and finds it again. If no
    /// GeneratorHoler exists, it logs and returns before CheckDeadMove and base.ResetBoss run.
    /// </summary>
    protected override void ResetBoss()
    {
        RunPathCollector = FindFirstObjectByType<RunPathCollector>();
        if (RunPathCollector == null)
        {
            PoolManager.Get(_runPathCollectorPrefab);

            RunPathCollector = FindFirstObjectByType<RunPathCollector>();
        }

        GeneratorHoler = FindAnyObjectByType<GeneratorHoler>();
        if (GeneratorHoler == null)
        {
            Debug.LogError("GeneratorHoler not found in the scene.");
            return;
        }

        CheckDeadMove();
        base.ResetBoss();
    }

    /// <summary>
    /// 稲妻のエフェクトを生成する
    /// </summary>
    public void SpawnStrokeEffect(Vector3 position)
    {
        // The strike effect is sent by RPC, so only the server may start it; size 1 is passed as
        // the scale.
        if (!NetworkServer.active)
            return;
        RpcLightningEffect(position, 1f);
    }


    /// <summary>
    /// After the base handling, one post-groggy turn is spent, but only while the counter is still
    /// positive.
    /// </summary>
    protected override void SkillSpareEnd()
    {
        base.SkillSpareEnd();
        if (_isGroggyAfterFirstSkill > 0)
        {
            SpendSkillCount();
        }
    }

    private void SpendSkillCount()
    {
        _isGroggyAfterFirstSkill--;

        // The spare time is reset only at the step that reaches zero: 3→2→1→0 resets once, on the
        // third call.
        if (_isGroggyAfterFirstSkill == 0)
        {
            ResetSkillSpareTime();
        }
    }

    /// <summary>
    /// While post-groggy turns remain, the battery charge skill has its cooldown set and is
    /// accepted without the base range and target checks, and every other skill is refused.
    /// </summary>
    protected override bool CheckSkillCondition(BossSkillHolder skillHolder, Entity target, bool ignoreTargetRange = false)
    {
        if (_isGroggyAfterFirstSkill > 0)
        {
            if (skillHolder is BossSkill_BatteryCharge)
            {
                skillHolder.SetCoolTime(skillHolder.SkillCoolTime);
                return true;
            }
            return false;
        }

        return base.CheckSkillCondition(skillHolder, target, ignoreTargetRange);
    }

    /// <summary>
    /// Server-only strike. It shows a circular warning and plays the warning sound, waits the
    /// delay, then plays the strike effects and hits players inside the squashed circle.
    /// </summary>
    public async void ShotLightning(Vector3 targetPosition, BossSkillHolder bossSkillHolder, float delay, float range = -1)
    {
        if (!NetworkServer.active) return;

        if (range < 0)
        {
            // A negative range means it defaults to half the skill scale; for example a SkillScale
            // of 6 gives a radius of 3.
            range = bossSkillHolder.SkillScale / 2;
        }
        NetworkSingleton<WarningRangeManager>.Instance.GetWarningRange(WarningType.Circle, targetPosition, targetPosition, delay, range, true, YRatio);
        RpcPlayLightningWarningSound(targetPosition); // クライアントで警告音を再生

        // This check comes after the warning is already shown, so a missing holder or a cancelled
        // lifetime still leaves the warning displayed but skips the hit.
        if (bossSkillHolder == null || LifetimeCancellationToken.IsCancellationRequested) return;

        await UniTask.WaitForSeconds(delay, false, PlayerLoopTiming.Update, LifetimeCancellationToken);

        RpcPlayLightningSound(targetPosition);

        RpcCameraShake();
        RpcLightningEffect(targetPosition, range);
        var attackTargets = EntityManager.GetAttackTargetsInRange(bossSkillHolder.Data.SkillTargetType, range, targetPosition, YRatio);
        var attackEvent = bossSkillHolder.GetAttackEvent();
        foreach (var target in attackTargets)
        {
            var dif = target.transform.position - targetPosition;
            Vector3 dir = dif.normalized;
            // A fresh event is built for each target, pointing away from the strike center, with
            // strength set to zero.
            var finalAtkEvent = attackEvent.Build();
            finalAtkEvent.direction = dir;
            finalAtkEvent.strength = 0;

            // Only Player targets are shocked and damaged; other entities returned by the search
            // are passed over.
            if (target is Player player)
            {
                ShockPlayer(player);
                player.TakeDamage(finalAtkEvent);
            }
        }
    }

    /// <summary>
    /// Shocks the hit player for the full duration, shows a ring sized to the chain range around
    /// them, and starts the chain without awaiting it.
    /// </summary>
    public void ShockPlayer(Player player)
    {
        player.LastingEffectHolder.Add(new LastingEffects.ShockedEffect(CurrentEntity, _shockDuration));
        RpcRangeEffect(player.transform.position, _chainLightningRange);
        ChainLightning(player).Forget();
    }

    /// <summary>
    /// Seeds the shocked list with the first player and tags every line of this chain with one
    /// fresh id. Once the recursion ends, the lines with that id are removed on clients.
    /// </summary>
    public async UniTask ChainLightning(Player initialPlayer)
    {
        var shockedPlayers = new System.Collections.Generic.List<Player>
        {
            initialPlayer
        };

        var networkUuid = NetworkUuid.Generate();
        await ChainLightningRecursive(shockedPlayers, 0, networkUuid);

        RpcRemoveChainLightningEffect(networkUuid);
    }

    [ClientRpc]
    private void RpcRangeEffect(Vector2 pos, float range)
    {
        var effect = NetworkSingleton<EffectManager>.Instance.CreateEffect(_rangeEffectPrefab, pos);
        // Scale is range × 2 so the ring's diameter matches the radius passed in.
        effect.transform.localScale = Vector3.one * range * 2;
    }

    /// <summary>
    /// Each hop waits the chain delay first, then shrinks both duration and range by depth. With
    /// the defaults 0.5 s, 0.15 s and 4: depth 0 gives 0.5 s and range 3, depth 1 gives 0.35 s and
    /// range 2, depth 2 gives 0.2 s and range 1, and depth 3 gives range 0 and stops, so there are
    /// at most three hops.
    /// </summary>
    private async UniTask ChainLightningRecursive(System.Collections.Generic.List<Player> shockedPlayers, int depth, NetworkUuid networkUuid)
    {
        await UniTask.WaitForSeconds(_chainDelay, false, PlayerLoopTiming.Update, LifetimeCancellationToken);

        float remainingShockTime = _shockDuration - depth * _chainDelay;
        float remainingChainRange = _chainLightningRange - 1 * (depth + 1);

        if (remainingChainRange <= 0.5f) return;

        if (remainingShockTime <= 0f) return;

        var candidates = new System.Collections.Generic.List<Player>();

        foreach (var p in PlayerManager.Players)
        {
            if (p.Player.IsDead) continue;

            // Anyone already shocked is skipped, so each player joins a chain at most once.
            if (shockedPlayers.Contains(p.Player))
                continue;

            Player nearestShockedPlayer = null;
            float minDist = float.MaxValue;
            // The source of the link is the closest player shocked in an earlier hop who is within
            // range. New candidates are not added to the list until after this loop, so they
            // cannot link to one another in the same hop.
            foreach (var shockedPlayer in shockedPlayers)
            {
                float dist = Vector2.Distance(shockedPlayer.transform.position, p.transform.position);
                if (dist <= remainingChainRange && dist < minDist)
                {
                    minDist = dist;
                    nearestShockedPlayer = shockedPlayer;
                }
            }

            if (nearestShockedPlayer != null)
            {
                candidates.Add(p.Player);
                RpcChainLightningEffect(nearestShockedPlayer.transform.position, p.Player.transform.position, networkUuid);
            }
        }

        if (candidates.Count == 0)
        {
            // 候補がない場合はチェインを終了
            await UniTask.WaitForSeconds(remainingShockTime, false, PlayerLoopTiming.Update, LifetimeCancellationToken);
            return;
        }

        foreach (var p in candidates)
        {
            // Candidates get the shortened duration and a ring sized to the current range before
            // the next, smaller hop.
            p.LastingEffectHolder.Add(new LastingEffects.ShockedEffect(CurrentEntity, remainingShockTime));
            RpcRangeEffect(p.transform.position, remainingChainRange);
            shockedPlayers.Add(p);
        }
        await ChainLightningRecursive(shockedPlayers, depth + 1, networkUuid);

    }

    [ClientRpc]
    private void RpcChainLightningEffect(Vector2 start, Vector2 end, NetworkUuid networkUuid)
    {
        var lr = PoolManager.Get(_electricLineRendererPrefab);
        lr.positionCount = 2;
        lr.SetPosition(0, start);
        lr.SetPosition(1, end);
        
        // Creates the list the first time a chain id is seen on this client, then collects every
        // line drawn for that id.
        if (!_activeLineRenderers.ContainsKey(networkUuid))
        {
            _activeLineRenderers[networkUuid] = new System.Collections.Generic.List<LineRenderer>();
        }
        _activeLineRenderers[networkUuid].Add(lr);
    }

    [ClientRpc]
    private void RpcRemoveChainLightningEffect(NetworkUuid networkUuid)
    {
        // An id with no recorded lines is ignored. Otherwise each line goes back to the pool and
        // the key is dropped.
        if (_activeLineRenderers.TryGetValue(networkUuid, out var lineRenderers))
        {
            foreach (var lr in lineRenderers)
            {
                PoolManager.Release(lr);
            }
            _activeLineRenderers.Remove(networkUuid);
        }
    }

    protected override void Awake()
    {
        base.Awake();
        CurrentEntity.OnDeadAnimationEndEvent += LivingEntity_OnDeadAnimationEndEvent;
        OnPauseChangedEvent += OnPauseChanged;
        // On server death the push follows the killing hit. For example a direction of (0.5, 0.5)
        // normalizes to about (0.707, 0.707), scales to (2, 2), and clamps to (2, 1). The boss
        // then looks with x flipped, at (-2, 1).
        CurrentEntity.OnServerDeadEvent += (attackEvent) =>
        {
            var force = attackEvent.direction.normalized;
            // This scales the force so that |x| is always 2; a purely vertical direction has x = 0
            // and is left unscaled. The clamp on y only limits the vertical part.
            if (force.x != 0f) force *= 2 / Mathf.Abs(force.x);
            force.y = Mathf.Clamp(force.y, -1, 1);
            _boxerDeadMoveProgress?.StartDeadMove(force);
            var watchDir = force;
            watchDir.x *= -1;
            BossWatch.SetWatchDir(watchDir, 0f);
        };
    }

    private void OnPauseChanged(bool isPaused)
    {
        // On resume the plug state is checked again.
        if (!isPaused)
        {
            // コネクタの状態を確認する
            DetectPlugOut();
        }
    }

    public void DetectPlugOut()
    {
        BossWaterGun?.DetectPlugOut();
    }


    private void CheckDeadMove()
    {
        // The child component is looked up only once and cached for the death push.
        if (_boxerDeadMoveProgress == null)
        {
            _boxerDeadMoveProgress = GetComponentInChildren<BoxerDeadMoveProgress>();
        }
    }

    private void LivingEntity_OnDeadAnimationEndEvent()
    {
        // When the death animation ends, every consent plug found in the scene is removed.
        var consents = FindObjectsByType<IPlugConsentBehaviour>(FindObjectsSortMode.None);

        foreach (var consent in consents)
        {
            consent.RemoveConsentPlug();
        }
    }

    /// <summary>
    /// Groggy drops the barrier, grants three post-groggy turns, and zeroes the spare time.
    /// </summary>
    protected override void OnGroggy()
    {
        base.OnGroggy();
        TriggerBarrier(false);
        _isGroggyAfterFirstSkill = 3;
        SkillSpareTime = 0;
    }

    protected override void OnGroggyEnd()
    {
        MonsterStateController.RemoveStateCondition(MonsterState.Groggy);
    }

    /// <summary>
    /// ボスのグロッキーを開始する
    /// </summary>
    public override async UniTask GoGroggy()
    {
        if (CurrentEntity.IsDead) return;
        OnGroggy();
        RpcPlayGroggySound();
        await GroggyWait(GroggyTime);
        BossAnimator.SetBool(GroggyHash, false);
        RpcPlayGroggyEndSound();
        RpcRemoveGroggyEffect();
        OnGroggyEnd();
        if (BossWaterGun != null && BossWaterGun.Plug != null)
        {
            BossWaterGun.Plug.IsAutoInteractable = false;
        }
        if (TargetConsent != null)
        {
            TargetConsent.IsAutoInteractable = false;
        }

        await UniTask.WaitForSeconds(_groggyEndFirstDelay, false, PlayerLoopTiming.Update, LifetimeCancellationToken);

        // The lifted comparison is null when the water gun or its plug is missing. The method then
        // returns here, so the steps that restore interaction, restart attacks and raise the
        // barrier are not reached.
        if (BossWaterGun?.Plug?.DetectionPoint.position == null) return;

        await BossMove.MoveToTargetTimeAsync(BossWaterGun.Plug.DetectionPoint.position, _groggyEndMoveTime, LifetimeCancellationToken);
        await UniTask.WaitForSeconds(_groggyEndMoveAndWaitTime, false, PlayerLoopTiming.Update, LifetimeCancellationToken);

        RpcPlayThunderboltZapSound();
        BossWaterGun?.DetectPlugOut();

        await UniTask.WaitForSeconds(_groggyEndLastDelay, false, PlayerLoopTiming.Update, LifetimeCancellationToken);
        if (BossWaterGun != null && BossWaterGun.Plug != null && BossWaterGun.Plug.IsPluggedIn)
        {
            // 抜けなかった場合は無理やり抜く
            BossWaterGun?.DetectPlugOut();
        }

        BossWaterGun?.Plug?.ChangeInteractable(true);
        TargetConsent?.ChangeInteractable(true);
        AttackLoopStart();
        WhenMove();
        TriggerBarrier(true);
    }


    [ClientRpc]
    private void RpcLightningEffect(Vector2 pos, float range)
    {
        // The strike sprite is scaled by range itself, unlike the range ring, which uses range ×
        // 2.
        var ligntingEffect = PoolManager.Get(_lightningPrefab, (Vector3)pos, Quaternion.identity);
        ligntingEffect.transform.localScale = Vector3.one * range;
    }

    public override void OnSpawned()
    {
        base.OnSpawned();
        // Stops the lightning VFX on spawn and registers this boss with every GeneratorHoler
        // found, not just the one ResetBoss stores.
        _lightningEffect.Stop();
        // GeneratorHolerにこのスクリプトをセットする
        var generatorHolders = FindObjectsByType<GeneratorHoler>(FindObjectsSortMode.None);
        generatorHolders.ForEach(gh => gh.SetBatteryBoss(this));
    }

    public Entity GetTargetEntity()
    {
        // Returns whatever entity the target search currently holds.
        return SearchTarget.TargetEntity;
    }

    [ClientRpc]
    private void RpcPlayLightningWarningSound(Vector3 pos)
    {
        // The warning uses a short hearing range of 2 to 8 at the strike point, while the stroke
        // below carries from 8 to 20.
        MonoSingleton<SoundManager>.Instance.PlaySound(new SoundData()
        {
            SoundEnum = SoundEnum.Ghost_ThunderWarning,
            AudioType = AudioType.SFX,
            Volume = 0.6f,
            MinDistance = 2f,
            MaxDistance = 8f,
            Position = pos,
            IsRandomPitch = false
        });
    }

    [ClientRpc]
    private void RpcPlayLightningSound(Vector3 pos)
    {
        MonoSingleton<SoundManager>.Instance.PlaySound(new SoundData()
        {
            SoundEnum = SoundEnum.Ghost_ThunderStroke,
            AudioType = AudioType.SFX,
            Volume = 0.8f,
            MinDistance = 8f,
            MaxDistance = 20f,
            Position = pos,
            IsRandomPitch = false
        });
    }

    [ClientRpc]
    public void RpcCameraShake()
    {
        MonoSingleton<ShakeCamera>.Instance.GoShake(1.5f, 0.2f);
    }

    [ClientRpc]
    private void RpcPlayGroggySound()
    {
        // The groggy sounds play at the boss's center and carry up to 30.
        MonoSingleton<SoundManager>.Instance.PlaySound(new SoundData()
        {
            SoundEnum = SoundEnum.Ghost_Groggy,
            AudioType = AudioType.SFX,
            Volume = 0.7f,
            MinDistance = 8f,
            MaxDistance = 30f,
            Position = CurrentEntity.CenterPos,
            IsRandomPitch = false
        });
    }

    [ClientRpc]
    private void RpcPlayGroggyEndSound()
    {
        MonoSingleton<SoundManager>.Instance.PlaySound(new SoundData()
        {
            SoundEnum = SoundEnum.Ghost_GroggyEnd,
            AudioType = AudioType.SFX,
            Volume = 0.8f,
            MinDistance = 8f,
            MaxDistance = 30f,
            Position = CurrentEntity.CenterPos,
            IsRandomPitch = false
        });
    }

    [ClientRpc]
    private void RpcPlayThunderboltZapSound()
    {
        MonoSingleton<SoundManager>.Instance.PlaySound(new SoundData()
        {
            SoundEnum = SoundEnum.Ghost_ThunderboltZap,
            AudioType = AudioType.SFX,
            Volume = 0.8f,
            MinDistance = 8f,
            MaxDistance = 30f,
            Position = CurrentEntity.CenterPos,
            IsRandomPitch = false
        });
    }
}
