/*
 * Each frame, points the remote player's look at the MousePos that PlayerWatching already holds,
 * without reading any input.
 */
using UnityEngine;

public class RemotePlayerController : BasePlayerController
{
    public RemotePlayerController(PlayerController playerController) : base(playerController)
    {
    }

    public override void Update()
    {
        WatchingUpdate();
    }

    void WatchingUpdate()
    {
        PlayerController.PlayerWatching.SetLookPos(PlayerController.PlayerWatching.MousePos);
    }
}
