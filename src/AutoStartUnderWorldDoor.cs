/*
 * Starts an underworld door sequence as soon as it spawns: it switches on every player
 * controller's sorting group and begins the animation, and ProductionFunc then either moves one
 * player to the door center or switches that player's sorting group off.
 */
using DG.Tweening;
using UnityEngine;

public class AutoStartUnderWorldDoor : UnderworldDoor
{
    public override void OnSpawned()
    {
        base.OnSpawned();
        NetworkSingleton<UnderworldMapProductionDirector>.Instance.GetPlayerControllers.ForEach(pc =>
        {
            pc.GetComponent<UnityEngine.Rendering.SortingGroup>().enabled = true;
        });
        OnAniStart();
    }

    public override void ProductionFunc(int index)
    {
        // Indices above 4 hide the player at index minus 5, so 7 disables player 2's group.
        // Indices 0 to 4 tween that player to Center over JumpTime.
        if(index > 4)
        {
            index -= 5;
            NetworkSingleton<UnderworldMapProductionDirector>.Instance.GetPlayerControllers[index].GetComponent<UnityEngine.Rendering.SortingGroup>().enabled = false;
            return;
        }
        NetworkSingleton<UnderworldMapProductionDirector>.Instance.GetPlayerControllers[index].DOMove(Center.position, JumpTime).SetEase(Ease.OutSine);
    }

    protected override void OnGotCloser()
    {
        base.OnGotCloser();
    }


}
