/*
 * Drives the snake boss's curse cutscene. Skill fires the Curse animator trigger, binds the
 * timeline's Cinemachine track to the scene camera, and plays the PlayableDirector. An RPC repeats
 * these steps on clients that are not also the server. SetSkillLength schedules WaitOnAttack,
 * which waits attackTime, clears CanCurse, takes the player returned by StartCurse, and points the
 * skill's camera at them here and on remote clients. OnAttackEnd returns the camera to
 * _originTarget and stops the skill. When the director stops, the tracks are unbound.
 */
using Cysharp.Threading.Tasks;
using KBCore.Refs;
using Mirror;
using Scripts.In_game.Bosses.Skills;
using System.Threading;
using Unity.Cinemachine;
using UnityEngine;
using UnityEngine.Playables;
using UnityEngine.Serialization;
using UnityEngine.Timeline;

public class SnakeCurseSkill : BossSkillHolder
{
    [SerializeField] private Transform _originTarget;
    [SerializeField] private Unity.Cinemachine.CinemachineCamera _cinemachineCamera;

    private SnakeBoss _snakeBoss;

    private static readonly int CurseHash = Animator.StringToHash("Curse");

    private PlayableDirector _playableDirector;

    protected PlayableDirector PlayableDirector => _playableDirector;
    private CancellationTokenSource _followPlayableCancellationTokenSource;

    public override int PhaseCondition => BossBase.CurrentPhase;
    /// <summary>
    /// Availability depends only on the boss's CanCurse flag, which WaitOnAttack clears once the
    /// curse begins.
    /// </summary>
    public override bool IsAttackable => _snakeBoss.CanCurse;

    public override void Init(BossBase bossBase, BossMove bossMove, BossWatch bossWatch,
        CustomNetworkAnimator animator)
    {
        base.Init(bossBase, bossMove, bossWatch, animator);
        // This skill needs a SnakeBoss and throws at init for any other boss type.
        _snakeBoss = bossBase as SnakeBoss ?? throw new System.Exception("SnakeCurseSkill Init Failed");
    }

    protected virtual void Awake()
    {
        _playableDirector = GetComponent<PlayableDirector>();
        // Subscribing here means every stop of the director, from whatever cause, reaches the
        // unbind step.
        PlayableDirector.stopped += OnPlayableDirectorStopped;
    }

    void OnPlayableDirectorStopped(PlayableDirector director)
    {
        _followPlayableCancellationTokenSource?.Cancel();
        UnBindTimelineTracks();
    }

    private void BindTimelineTracks()
    {
        // Timeline 에셋의 모든 트랙 가져오기
        TimelineAsset timelineAsset = PlayableDirector.playableAsset as TimelineAsset;
        // Without a TimelineAsset, nothing is bound and the graph is not rebuilt.
        if (timelineAsset == null)
        {
            return;
        }

        foreach (TrackAsset track in timelineAsset.GetOutputTracks())
        {
            // Each output track passes through the virtual BindTrack, so subclasses can add
            // bindings for their own tracks.
            BindTrack(track);
        }

        // 그래프 재빌드
        PlayableDirector.RebuildGraph();

        // PlayableDirector가 Evaluate되도록 강제
        PlayableDirector.Evaluate();
    }

    private void UnBindTimelineTracks()
    {
        // Timeline 에셋의 모든 트랙 가져오기
        TimelineAsset timelineAsset = PlayableDirector.playableAsset as TimelineAsset;
        if (timelineAsset == null)
        {
            return;
        }

        foreach (TrackAsset track in timelineAsset.GetOutputTracks())
        {
            UnBindTrack(track);
        }
    }

    protected virtual void UnBindTrack(TrackAsset track)
    {
    }

    protected virtual void BindTrack(TrackAsset track)
    {
        // Only a CinemachineTrack that also has exactly this name is bound; other tracks are left
        // untouched.
        if (track is CinemachineTrack && track.name == "Cinemachine Track")
        {
            // With no scene camera available, the track keeps whatever binding it already has.
            if (Define.CinemachineCamera == null)
            {
                return;
            }

            PlayableDirector.SetGenericBinding(track, Define.CinemachineCamera.CinemachineBrain);

            foreach (TimelineClip clip in track.GetClips())
            {
                // For clips with either name, the shot's exposed VirtualCamera reference is
                // resolved to the scene camera through its exposed name.
                if (clip.displayName == "Main Camera" || clip.displayName == "VCam")
                {
                    CinemachineShot shot = clip.asset as CinemachineShot;

                    if (shot == null)
                    {
                        continue;
                    }

                    PlayableDirector.SetReferenceValue(shot.VirtualCamera.exposedName, Define.CinemachineCamera);
                }
            }
        }
    }

    public override void StopSkill()
    {
        base.StopSkill();
    }

    protected override void SetSkillLength(float length, float attackTime, float speedMultiplier)
    {
        base.SetSkillLength(length, attackTime, speedMultiplier);
        // The curse start is tied to the attack moment of the skill length, not to the moment
        // Skill runs.
        WaitOnAttack(attackTime).Forget();
    }

    private async UniTask WaitOnAttack(float attackTime)
    {
        // With no skill token source, no curse is started.
        if (SkillCancellationTokenSource == null)
        {
            return;
        }

        // Cancelling the skill makes this await throw, so the curse never starts and CanCurse
        // stays set.
        await UniTask.WaitForSeconds(attackTime, cancellationToken: SkillCancellationTokenSource.Token);
        _snakeBoss.CanCurse = false;
        Player targetPlayer = _snakeBoss.StartCurse();
        _cinemachineCamera.Follow = targetPlayer.transform;
        // The server has already set Follow locally. The RPC skips the server, so a host does not
        // apply it twice.
        RpcConnectPlayer(targetPlayer);
    }


    public override void OnAttackEnd()
    {
        base.OnAttackEnd();
        _cinemachineCamera.Follow = _originTarget;
        StopSkill();
    }

    protected override UniTask Skill(CancellationToken cancellationToken)
    {
        // Skill returns immediately. The skill then ends through OnAttackEnd rather than through
        // this task.
        BossAnimator.SetTrigger(CurseHash);
        // Bind Tracks;
        BindTimelineTracks();

        // Follow is reset before playing, so the cutscene starts on the origin target.
        _cinemachineCamera.Follow = _originTarget;
        PlayableDirector.Play();
        RpcPlayProduction();

        return UniTask.CompletedTask;
    }

    [ClientRpc]
    private void RpcConnectPlayer(Player player)
    {
        // The server already set Follow in WaitOnAttack.
        if (NetworkServer.active)
        {
            return;
        }

        _cinemachineCamera.Follow = player.transform;
    }

    [ClientRpc]
    private void RpcPlayProduction()
    {
        if (NetworkServer.active)
        {
            return;
        }

        // Each client binds the tracks to its own scene camera before playing.
        BindTimelineTracks();
        _cinemachineCamera.Follow = _originTarget;
        PlayableDirector.Play();
    }
}
