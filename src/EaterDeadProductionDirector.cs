/*
 * Extends the death cutscene to pull a chosen player into it. During binding it fixes the target
 * player in place and binds that player's animators. When PlayerManager.Daddy holds the target's
 * item, it binds that holder's animator too, and it makes direct-child cameras follow the target.
 * After playback starts, MovePlayer walks the target or holder up toward y = -4 with the Player
 * and King tracks muted, then unmutes them. Players fixed during binding are queued in
 * _bindedPlayers and released in order when the PlayerItem track is unbound.
 */
using System.Collections.Generic;
using Unity.Cinemachine;
using Cysharp.Threading.Tasks;
using Mirror;
using UnityEngine;
using UnityEngine.Timeline;

public class EaterDeadProductionDirector : DeadProductionDirector
{
    private Player _targetPlayer;
    public Player TargetPlayer
    {
        get => _targetPlayer;
        set
        {
            // The RPC copies the value to clients; the receiver skips it on a host, where this
            // setter has already assigned the field.
            RpcSetTargetPlayer(value);
            _targetPlayer = value;
        }
    }
    /// <summary>
    /// Set during binding and read by MovePlayer, so it reflects the last BindTrack call.
    /// </summary>
    private Player _holdKing;
    
    private List<Unity.Cinemachine.CinemachineCamera> _bindedCameras;
    
    private const float TargetYPosition = -4f;
    
    [ClientRpc]
    private void RpcSetTargetPlayer(Player value)
    {
        if (NetworkServer.active) return;
        
        _targetPlayer = value;
    }

    protected override void Awake()
    {
        base.Awake();
        // GetComponentsInChildren also returns cameras deeper down and on this object; BindTrack
        // filters them to direct children.
        _bindedCameras = new List<Unity.Cinemachine.CinemachineCamera>(GetComponentsInChildren<Unity.Cinemachine.CinemachineCamera>());
    }

    public void FixPlayer(Player player)
    {
        player.State.AddStateCondition(PlayerState.Production);
        player.Item.CancelItemTween(false, true, true);
        player.RpcSetIsHide(true, this);
        player.Item.ResetItemPosition();
    }

    public void UnFixPlayer(Player player)
    {
        player.State.RemoveStateCondition(PlayerState.Production);
        player.RpcSetIsHide(false, this);
    }
    
    protected override void BindTrack(TrackAsset track)
    {
        base.BindTrack(track);
        // With no target player, only the base camera binding happens.
        if (TargetPlayer == null) return;
        
        // The holder is kept only when its held item is the target's item. This check runs again
        // for every output track.
        Player target = PlayerManager.Daddy;
        if (target != null && target.ItemHolder.HoldingItem != TargetPlayer.Item)
        {
            target = null;
        }
        _holdKing = target;
        
        if (track is AnimationTrack)
        {
            if (track.name == "PlayerItem")
            {
                // Each PlayerItem binding adds the player to the queue that UnBindTrack drains.
                FixPlayer(TargetPlayer);
                _bindedPlayers.Add(TargetPlayer);
                PlayableDirector.SetGenericBinding(track, TargetPlayer.productionAnimator);
            }
            
            if (track.name == "Player")
            {
                PlayableDirector.SetGenericBinding(track, TargetPlayer.Attack.playerAnimation.playerAnimator);
            }
            if (_holdKing != null && track.name == "King")
            {
                PlayableDirector.SetGenericBinding(track, _holdKing.Attack.playerAnimation.playerAnimator);
            }
        }
        
        if (_bindedCameras == null) return;
        Transform centerTransform = TargetPlayer.Center;
        if (centerTransform == null) return;
        
        // Only cameras whose transform is a direct child of this object are set to follow the
        // target's Center and snapped to it.
        _bindedCameras.ForEach(camera =>
        {
            foreach (Transform child in transform)
            {
                if (child == camera.transform)
                {
                    camera.Follow = centerTransform;
                    camera.ForceCameraPosition(centerTransform.position, Quaternion.identity);
                }
            }
        });
    }

    private void SetMoveProduction(bool isMove)
    {
        var timelineAsset = PlayableDirector.playableAsset as TimelineAsset;
        if (timelineAsset == null) return;
        foreach (TrackAsset track in timelineAsset.GetOutputTracks())
        {
            if (track is AnimationTrack)
            {
                // Muted tracks stop driving their animators, so the scripted walk is not
                // overridden by the timeline.
                if (track.name == "Player" || track.name == "King")
                {
                    track.muted = isMove;
                }
            }
        }
        // The time is saved and written back after the rebuild so playback continues from the same
        // point.
        double currentTime = PlayableDirector.time;
        PlayableDirector.RebuildGraph();
        PlayableDirector.Evaluate();
        PlayableDirector.time = currentTime;
    }

    public override void PlayProduction()
    {
        // Base runs first because binding there sets _holdKing, which MovePlayer reads.
        base.PlayProduction();

        MovePlayer().Forget();
    }

    private async UniTask MovePlayer()
    {
        Player movePlayer = TargetPlayer;
        if (_holdKing != null)
        {
            movePlayer = _holdKing;
        }
        if (movePlayer != null)
        {
            Transform playerTransform = movePlayer.transform;
            Vector3 targetPosition = new Vector3(0f, TargetYPosition);
            Vector3 direction = targetPosition - playerTransform.position;
            // The horizontal part becomes ±1 (Mathf.Sign gives 1 for 0), while the vertical part
            // stays the true gap. A player at (3, -10) gets (-1, 6).
            direction.x = Mathf.Sign(direction.x);

            BossBase.BossWatch.SetWatchDir(direction.normalized);
            
            // Only a player below y = -4 is moved; otherwise the tracks are simply unmuted below.
            if (direction.y > 0)
            {
                SetMoveProduction(true);
                
                float distance = direction.magnitude;
                float speed = movePlayer.Stat.MoveSpeed.Value;
                // For (-1, 6) the length is about 6.08, so at speed 5 the walk lasts about 1.22 s
                // and ends near (2, -4), one unit closer to the centre horizontally.
                float duration = distance / speed;
                float startTime = Time.time;
                Vector3 directionNormalized = direction.normalized;

                if (NetworkServer.active && TargetPlayer != null)
                {
                    TargetPlayer.Watching.RpcForceLookDir(directionNormalized);
                }

                while (Time.time - startTime < duration)
                {
                    // Stops the walk if the player object is destroyed during it.
                    if (!movePlayer) break;
                    
                    movePlayer.transform.position += directionNormalized * (movePlayer.Stat.MoveSpeed.Value * Time.deltaTime);
                    await UniTask.Yield();
                }
                
            }
        }
        
        if (NetworkServer.active && TargetPlayer != null)
        {
            // On the server, the target is turned toward the world centre whether or not it
            // walked.
            TargetPlayer.Watching.RpcForceLookDir(WorldBound.GetCenterPos() - (Vector2)TargetPlayer.transform.position);
        }
        SetMoveProduction(false);
    }
    protected override void UnBindTrack(TrackAsset track)
    {
        base.UnBindTrack(track);
        if (track is AnimationTrack)
        {

            if (track.name == "PlayerItem")
            {
                // Nothing is released when no player was fixed; otherwise the earliest fixed
                // player is released first.
                if (_bindedPlayers.Count == 0) return;
                var player = _bindedPlayers[0];
                UnFixPlayer(player);
                _bindedPlayers.RemoveAt(0);
            }
        }
    }

    List<Player> _bindedPlayers = new List<Player>();
}
