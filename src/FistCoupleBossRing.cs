/*
 * Binds the two fist bosses into the ring's cutscene. BossSetting parks the manager boss at the
 * origin and waits for its spawn event. Once both fists arrive as GunFistBoss and LaserFistBoss,
 * the server shares them with clients by RPC and runs the base setup. BindTrack parents each fist
 * to its controller and binds the named tracks to their animators; when the director stops, the
 * fists are unparented and the manager moves to the world centre.
 */
using Runtime;
using UnityEngine;
using UnityEngine.Playables;
using UnityEngine.Timeline;
using Mirror;

public class FistCoupleBossRing : BossRing
{
    private GunFistBoss _gunFistBoss;
    private LaserFistBoss _laserFistBoss;
    [SerializeField] private Transform _gunFistController;
    [SerializeField] private Transform _laserFistController;

    protected override void BossSetting(BossBase bossBase)
    {
        SetBoss(bossBase);
        bossBase.transform.position = Vector3.zero;
        if (bossBase is BothHandManagerBoss bothHandsBossManager)
        {
            bothHandsBossManager.OnStartFistBossSpawned += OnStartFistBossSpawned;
        }
    }

    private void OnStartFistBossSpawned(ControllableMrFist gunFistBoss, ControllableMrFist laserFistBoss)
    {
        _gunFistBoss = gunFistBoss as GunFistBoss;
        _laserFistBoss = laserFistBoss as LaserFistBoss;
        // A fist of the wrong type ends setup here, so both the RPC and the base binding are
        // skipped.
        if (_gunFistBoss == null || _laserFistBoss == null) { return; }
        
        if (NetworkServer.active)
        {
            RpcSetBothHandBosses(_gunFistBoss, _laserFistBoss);
            if (BossBase != null)
            {
                base.BossSetting(BossBase);
            }
        }
    }

    
    [ClientRpc]
    public void RpcSetBothHandBosses(GunFistBoss gunFistBoss, LaserFistBoss laserFistBoss)
    {
        // The server already set these fields in OnStartFistBossSpawned, so a host ignores its own
        // RPC.
        if (NetworkServer.active)
        {
            return;
        }
        _gunFistBoss = gunFistBoss;
        _laserFistBoss = laserFistBoss;
    }

    protected override void OnPlayableDirectorStopped(PlayableDirector director)
    {
        base.OnPlayableDirectorStopped(director);
        if (BossBase != null)
        {
            // After the cutscene, the manager boss moves to the world centre and the fists leave
            // their controllers, so they stop moving with them.
            BossBase.transform.position = WorldBound.Center;
        }
        if (_gunFistBoss != null)
        {
            _gunFistBoss.transform.SetParent(null);
        }
        if (_laserFistBoss != null)
        {
            _laserFistBoss.transform.SetParent(null);
        }
    }
    
    protected override void BindTrack(TrackAsset track)
    {
        base.BindTrack(track);
        // Every bound track re-parents both fists at the controllers' origins, but only tracks
        // named GunFistTrack or LaserFistTrack get an animator binding.
        if (_gunFistBoss == null || _laserFistBoss == null) { return; }
        
        _gunFistBoss.transform.SetParent(_gunFistController);
        _gunFistBoss.transform.localPosition = Vector3.zero;
        _laserFistBoss.transform.SetParent(_laserFistController);
        _laserFistBoss.transform.localPosition = Vector3.zero;
        
        if (track.name == "GunFistTrack")
        {
            PlayableDirector.SetGenericBinding(track,_gunFistBoss.BossAnimator.Animator);
        }
        else if (track.name == "LaserFistTrack")
        {
            PlayableDirector.SetGenericBinding(track,_laserFistBoss.BossAnimator.Animator);
        }

    }
}
