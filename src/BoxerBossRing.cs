/*
 * Runs the crowd ambience and the timed area strike for the Boxer boss fight. SetBossBase binds
 * the Boxer, starts a looping crowd sound kept in _soundObject so later fades can reach it, and
 * hooks boss and player events to one-shot crowd reactions; OnDestroy removes those hooks and
 * stops the loop. WarningAndDamage does its work only on the server: it shows a circular warning
 * for the given duration, then has every client shake the camera and spawn the fall effect, and
 * applies the boss's attack to eligible players inside the area.
 */
using System;
using System.Collections.Generic;
using Cysharp.Threading.Tasks;
using DG.Tweening;
using CyvaVan;
using LitMotion;
using Mirror;
using UnityEngine;
using UnityEngine.Playables;
using ZLinq;
using Scripts.Util.State;
public class BoxerBossRing : BossProductionSupporter
{
    [SerializeField] private float _floorAngle = 45f;
    /// <summary>
    /// Cosine of the floor tilt, passed to the range query as its vertical ratio: 45° gives about
    /// 0.707 and 60° gives 0.5, while Abs keeps the value non-negative for angles past 90°.
    /// </summary>
    private float YRatio => MathF.Abs(Mathf.Cos(_floorAngle * Mathf.Deg2Rad));
    [SerializeField] private float _range;
    [SerializeField] private Transform _damageArea;
    [SerializeField] private GameObject _fallEffectPrefab;
    private Boxer _boxerBoss;
    private SoundObject _soundObject;

    public override void SetBossBase(BossBase bossBase)
    {
        base.SetBossBase(bossBase);
        // Any boss that is not a Boxer throws here, before the crowd sound and the event hooks
        // below are set up.
        _boxerBoss = bossBase as Boxer ?? throw new Exception("RockeyBossRing SetBossBase Failed");
        PlayCrowdSound();
        _boxerBoss.CurrentEntity.OnClientDeadEvent += OnBossDead;
        // Player hooks go only to the players in PlayerManager.Players at this moment, and only
        // when the manager exists.
        if (MonoSingleton<PlayerManager>.IsExist)
        {
            foreach (var player in PlayerManager.Players)
            {
                player.Player.OnClientDeadEvent += OnPlayerDead;
                player.Player.OnPlayerInitialized += OnPlayerRevive;
            }
        }
    }

    private void OnBossDead(AttackEvent attackEvent)
    {
        BossDeadSoundAsync().Forget();
    }

    private async UniTask BossDeadSoundAsync()
    {
        // After the boss dies, the win sting plays, applause follows 0.5 s later, and 0.2 s after
        // that the crowd loop fades to 0.03 over 1 s. Both delays use destroyCancellationToken, so
        // destroying the ring mid-sequence ends the remaining steps.
        float targetVolume = 0.03f;
        float fadeDuration = 1.0f;
        SoundManager.Instance.PlaySound(new SoundData
        {
            SoundEnum = SoundEnum.Rockey_PebblesWin,
            AudioType = AudioType.Ambient,
            Volume = 1.0f,
            MinDistance = 300f,
            MaxDistance = 300f,
            Position = transform.position,
            IsRandomPitch = false
        });
        await UniTask.Delay(500, cancellationToken: destroyCancellationToken);
        SoundManager.Instance.PlaySound(new SoundData
        {
            SoundEnum = SoundEnum.Rockey_Clapping,
            AudioType = AudioType.Ambient,
            Volume = 0.8f,
            MinDistance = 300f,
            MaxDistance = 300f,
            Position = transform.position,
            IsRandomPitch = false
        });
        await UniTask.Delay(200, cancellationToken: destroyCancellationToken);
        // The fade starts from 0.15, the level PlayCrowdSound ends at, rather than from the loop's
        // current volume. The null check skips volume changes once _soundObject is null.
        LMotion
            .Create(0.15f, targetVolume, fadeDuration)
            .Bind((value) =>
            {
                if (_soundObject != null)
                {
                    _soundObject.ChangeVolume(value);
                }
            });
    }

    private void OnPlayerDead(AttackEvent attackEvent)
    {
        SoundManager.Instance.PlaySound(new SoundData
        {
            SoundEnum = SoundEnum.Rockey_Crowds,
            AudioType = AudioType.Ambient,
            Volume = 0.8f,
            MinDistance = 30f,
            MaxDistance = 30f,
            Position = transform.position,
            IsRandomPitch = true
        });
    }

    /// <summary>
    /// Applause plays on every OnPlayerInitialized call, because isRevive is never checked.
    /// </summary>
    private void OnPlayerRevive(Player player, bool isRevive)
    {
        SoundManager.Instance.PlaySound(new SoundData
        {
            SoundEnum = SoundEnum.Rockey_Clapping,
            AudioType = AudioType.Ambient,
            Volume = 0.8f,
            MinDistance = 30f,
            MaxDistance = 30f,
            Position = transform.position,
            IsRandomPitch = true
        });
    }

    private void OnDestroy()
    {
        // Unhooks the players listed at destroy time, which need not be the same set that
        // SetBossBase hooked.
        if (MonoSingleton<PlayerManager>.IsExist)
        {
            foreach (var player in PlayerManager.Players)
            {
                player.Player.OnClientDeadEvent -= OnPlayerDead;
                player.Player.OnPlayerInitialized -= OnPlayerRevive;
            }
        }

        if (_boxerBoss != null)
        {
            _boxerBoss.CurrentEntity.OnClientDeadEvent -= OnBossDead;
        }

        if (_soundObject != null)
        {
            _soundObject.StopSound(true, 0.5f);
        }
    }

    private void PlayCrowdSound()
    {
        _soundObject = SoundManager.Instance.PlaySound(new SoundData
        {
            SoundEnum = SoundEnum.Rockey_Crowds,
            AudioType = AudioType.Ambient,
            Volume = 0f,
            Loop = true,
            IsRandomPitch = false
        });
        // The loop starts silent, and LitMotion raises it from 0 to 0.15 over 0.8 s, so the crowd
        // fades in instead of starting at full level.
        const float targetVol = 0.15f;
        float duration = 0.8f;
        LMotion
            .Create(0f, targetVol, duration)
            .Bind((value) =>
            {
                if (_soundObject != null)
                {
                    _soundObject.ChangeVolume(value);
                }
            });
    }

    public void WarningAndDamage(float duration)
    {
        WarningAndDamageAsync(duration).Forget();
    }

    private async UniTask WarningAndDamageAsync(float duration)
    {
        // Damage is resolved only on the server. Clients and an unbound ring return at once, and
        // clients see the strike only through RpcSpawnEffect.
        if (BossBase == null || !NetworkServer.active)
        {
            return;
        }
        // The same duration is passed to the warning and used for the wait below.
        NetworkSingleton<WarningRangeManager>.Instance.GetWarningRange(
            WarningType.Circle, _damageArea.position, _damageArea.position,
            duration, _range); // 범위 표시
        // destroyCancellationToken cancels the wait if the ring is destroyed first, so no effect
        // or damage follows.
        await UniTask.WaitForSeconds(duration, cancellationToken: destroyCancellationToken); // 피해 텀 동안 대기
        
        // The effect RPC goes out before any damage is applied, so every client shakes and shows
        // the effect even when no player is hit.
        RpcSpawnEffect();
        // Players hidden by anything but a DeadProductionDirector or BossRing requester are
        // skipped; all other players in range take damage.
        foreach (Entity j in EntityManager.GetAttackTargetsInRange(EntityType.Player, _range,
                     _damageArea.position, YRatio, false))
        {
            // j가 LivingEntity가 아니면
            if (j is not LivingEntity target)
            {
                continue;
            }
            // Example of the rule below: requesters {BossRing} gets hit; {some other object} is
            // skipped; {other object, DeadProductionDirector} gets hit, because one matching key
            // is enough.
            Dictionary<object, State.Requester> requesters = target.IsHide.GetRequesters();
            // Not hidden, or hidden by a BossRing or DeadProductionDirector requester
            if (requesters.Count == 0 || !requesters.AsValueEnumerable().All(requester => requester.Key is not (DeadProductionDirector or BossRing)))
            {
                // Invincible players inside the area are skipped entirely.
                if (target.IsInvincible)
                {
                    continue;
                }
                
                // The direction points from the area center to the player. A player exactly on the
                // center gets Vector2.zero, since Unity's normalized returns zero for near-zero
                // vectors. A fresh attack event is built for each target.
                Vector2 damageDir = (target.CenterPos - (Vector2)_damageArea.position).normalized;
                target.TakeDamage(BossBase.GetAttackEvent(damageDir).Build());
            }
        }
    }
    
    /// <summary>
    /// Runs on every client and places the fall effect at the damage area's current position.
    /// </summary>
    [ClientRpc]
    private void RpcSpawnEffect()
    {
        MonoSingleton<ShakeCamera>.Instance.GoShake(3, 0.5f);
        NetworkSingleton<EffectManager>.Instance.CreateEffect(_fallEffectPrefab, _damageArea.position);
    }
}
