/*
 * Locks or unlocks all doors in the current area. It uses the underworld's door list while an
 * Underworld singleton exists and reports itself active, and the wave manager's doors otherwise.
 * When unlocking, it also pushes players from each door. Each client applies the serialized start
 * state when it starts.
 */
using Floor;
using _02.Scripts.Entity.Item;
using CyvaVan.Util.Extensions;
using Mirror;
using UnityEngine;

public class DoorLocker : NetworkBehaviour
{
    [SerializeField] private bool lockOnStart = true;
    public override void OnStartClient()
    {
        base.OnStartClient();
        SetLockState(lockOnStart);
    }

    public void SetLockState(bool isLocked)
    {
        if (NetworkSingleton<Underworld>.IsExist && NetworkSingleton<Underworld>.Instance.IsUnderworld.CurrentValue)
        {
            foreach (UnderworldDoor door in NetworkSingleton<Underworld>.Instance.DoorItemEvents)
            {
                door.SetLockDoor(isLocked);
                if (!isLocked) door.PushPlayers();
            }
        }
        else
        {
            foreach (StageDoorItemEvent door in NetworkSingleton<WaveManager>.Instance.DoorItemEvents)
            {
                door.LockDoor(isLocked);
                if (!isLocked) door.PushPlayers();
            }
        }
    }
    
    public void StopTimer()
    {
        // Passes false to TimeAttackUI's StopTimeAttack.
        NetworkSingleton<TimeAttackUI>.Instance.StopTimeAttack(false);
    }
}
