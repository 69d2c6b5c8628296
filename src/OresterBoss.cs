using System.Collections.Generic;
using Mirror;
using UnityEngine;

/// <summary>
/// The ore boss. Its skills move it between standing, being under the ground and spinning, and the
/// shells it fires leave bullet monsters on the ground that it tracks, for the spin to hurl.
/// </summary>
public class OresterBoss : BossBase
{
    public enum OresterState
    {
        Normal,
        InTheGround,
        Spin
    }

    [SerializeField] private LivingEntity _groundBulletEntityPrefab;
    private readonly List<LivingEntity> _bulletEnemies = new();
    private OresterState _state = OresterState.Normal;
    private SoundObject _spinSound;

    /// <summary>
    /// Counts jump-to-spin casts; digging opens only after two.
    /// </summary>
    public int SkillIndex { get; set; }

    public bool HasState(OresterState state) => _state == state;

    public void SetState(OresterState state)
    {
        if (_state == state) return;
        _state = state;
        if (state == OresterState.Spin)
        {
            RpcPlaySpinSound();
        }
        else
        {
            StopSpinSound();
        }
    }

    /// <summary>
    /// The bullet monsters still alive, dropping those that died or went back to the pool.
    /// </summary>
    public IEnumerable<LivingEntity> GetBulletEnemies()
    {
        _bulletEnemies.RemoveAll(x => x == null || x.IsDead || !x.gameObject.activeInHierarchy);
        return _bulletEnemies;
    }

    /// <summary>
    /// Where a landed shell's effect appears, the server places a bullet monster on the ground.
    /// </summary>
    public void SpawnGroundBulletEntity(Vector3 position)
    {
        if (!NetworkServer.active || _groundBulletEntityPrefab == null) return;
        var entity = NetworkPoolManager.Get(_groundBulletEntityPrefab, position, Quaternion.identity);
        if (entity != null)
        {
            _bulletEnemies.Add(entity);
        }
    }

    public void StopSpinSound()
    {
        if (NetworkServer.active)
        {
            RpcStopSpinSound();
        }
    }

    [ClientRpc]
    private void RpcPlaySpinSound()
    {
        _spinSound?.StopSound(false);
        _spinSound = SoundManager.Instance.PlaySound(new SoundData
        {
            SoundEnum = SoundEnum.Orester_SpinAttack,
            Position = transform.position,
            Volume = 1f,
            Loop = true,
            IsFollowTarget = true,
            FollowTarget = transform
        });
    }

    [ClientRpc]
    private void RpcStopSpinSound()
    {
        _spinSound?.StopSound();
        _spinSound = null;
    }

    protected override void ResetBoss()
    {
        base.ResetBoss();
        _state = OresterState.Normal;
        SkillIndex = 0;
        _bulletEnemies.Clear();
    }
}
