using System;
using Cysharp.Threading.Tasks;
using Mirror;
using UnityEngine;

/// <summary>
/// The unseen coordinator of the two-fist boss. On the server it spawns the gun fist and the laser
/// fist, and its both-hand skills drive their controllable skills. It mirrors the gun fist's muzzle
/// state and phase, and stuns a hand when that hand reports it is groggy.
/// </summary>
public class BothHandManagerBoss : MrFistBoss
{
    [SerializeField] private GunFistBoss _gunFistPrefab;
    [SerializeField] private LaserFistBoss _laserFistPrefab;
    [SerializeField] private Vector2 _gunFistOffset = new(-4f, 0f);
    [SerializeField] private Vector2 _laserFistOffset = new(4f, 0f);
    [SerializeField] private float _otherHandDistance = 6f;

    public GunFistBoss GunFist { get; private set; }
    public LaserFistBoss LaserFist { get; private set; }

    /// <summary>
    /// How far to the side of the main target the second hand aims.
    /// </summary>
    public float OtherHandDistance => _otherHandDistance;

    public event Action<ControllableMrFist, ControllableMrFist> OnStartFistBossSpawned;

    public override void OnSpawned()
    {
        base.OnSpawned();
        if (NetworkServer.active)
        {
            SpawnFistsAsync().Forget();
        }
    }

    /// <summary>
    /// Waits a frame so the boss ring has subscribed to OnStartFistBossSpawned.
    /// </summary>
    private async UniTask SpawnFistsAsync()
    {
        await UniTask.Yield(destroyCancellationToken);
        var position = transform.position;
        GunFist = NetworkPoolManager.Get(_gunFistPrefab, position + (Vector3)_gunFistOffset, Quaternion.identity);
        LaserFist = NetworkPoolManager.Get(_laserFistPrefab, position + (Vector3)_laserFistOffset, Quaternion.identity);

        GunFist.OnStateChanged -= SetCurState;
        GunFist.OnStateChanged += SetCurState;
        GunFist.OnPhaseChanged -= SetPhase;
        GunFist.OnPhaseChanged += SetPhase;
        GunFist.OnFistGroggyEvent -= OnFistGroggy;
        GunFist.OnFistGroggyEvent += OnFistGroggy;
        LaserFist.OnFistGroggyEvent -= OnFistGroggy;
        LaserFist.OnFistGroggyEvent += OnFistGroggy;

        RpcSetFists(GunFist, LaserFist);
        OnStartFistBossSpawned?.Invoke(GunFist, LaserFist);
    }

    [ClientRpc]
    private void RpcSetFists(GunFistBoss gunFist, LaserFistBoss laserFist)
    {
        GunFist = gunFist;
        LaserFist = laserFist;
    }

    private void OnFistGroggy(ControllableMrFist fist)
    {
        fist.FistGoGroggy(GroggyTime).Forget();
    }
}
