/*
 * Keeps this object active only while the player count is at most one. Start waits for
 * PlayerManager and LobbyManager to exist, then subscribes to player add and remove events so each
 * change re-evaluates the count; OnDestroy unsubscribes.
 */
using System;
using _02.Scripts.Core.Character.Player;
using _02.Scripts.Utils;
using Cysharp.Threading.Tasks;
using Mirror;
using UnityEngine;

public class SinglePlayController : NetworkBehaviour
{
    private async void Start()
    {
        try
        {
            // Destroying the object cancels the wait; the OperationCanceledException is caught
            // silently and the event subscriptions below are never made.
            await UniTask.WaitUntil(() => MonoSingleton<PlayerManager>.IsExist,
                PlayerLoopTiming.Update,
                this.GetCancellationTokenOnDestroy());

            await UniTask.WaitUntil(() => NetworkSingleton<LobbyManager>.IsExist,
                PlayerLoopTiming.Update,
                this.GetCancellationTokenOnDestroy());


            PlayerManager.OnPlayerAdded += OnPlayerAdded;
            PlayerManager.OnPlayerRemoved += OnPlayerRemoved;

            gameObject.SetActive(PlayerManager.PlayerCount <= 1); // 기본값 설정
        }
        catch (OperationCanceledException) { }
        catch (Exception e)
        {
            Debug.LogError($"Error in SinglePlayController: {e}");
        }
    }

    private void OnPlayerRemoved(int playerId, int connectionId)
    {
        OnPlayerCountChanged();
    }

    private void OnPlayerAdded(PlayerObjectController obj)
    {
        OnPlayerCountChanged();
    }

    private void OnPlayerCountChanged()
    {
        // Returns early when the object already reports as destroyed.
        if (gameObject == null)
        {
            return;
        }
        
        // Deactivating does not remove the subscriptions, so a later removal bringing the count
        // back to one reactivates the object.
        gameObject.SetActive(PlayerManager.PlayerCount <= 1);
    }

    private void OnDestroy()
    {
        PlayerManager.OnPlayerAdded -= OnPlayerAdded;
        PlayerManager.OnPlayerRemoved -= OnPlayerRemoved;
    }
}
