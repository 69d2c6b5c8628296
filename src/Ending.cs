/*
 * Runs the game's ending. It marks every registered player as ending, hides the in-game UI, shows
 * the credits and then waits for the credit screen to close. When it closes, the server spawns a
 * pooled door object at this position after two seconds. It then waits for the door to be
 * network-connected and calls its OnGotCloser.
 */
#nullable enable
using Cysharp.Threading.Tasks;
using Mirror;
using TitleMenu.MainMenu.Credit;
using UnityEngine;

public class Ending : MonoBehaviour
{
    private bool _isEnding = false;
    [SerializeField] private GameObject endingDoorPrefab;
    
    public void StartEnding()
    {
        foreach (var player in PlayerManager.Players)
        {
            player.Ending = true;
        }
        _isEnding = true;
        MonoSingleton<_02.Scripts.Entity.StructureEntity.Nexus.UI.InGameUI>.Instance.HideAsync().Forget();
        MonoSingleton<CreditScreen>.Instance.Show(true);
        // Removing the handler before adding it stops a repeated StartEnding from subscribing it
        // twice.
        MonoSingleton<CreditScreen>.Instance.OnShowStateChanged -= OnCreditScreenShowStateChanged;
        MonoSingleton<CreditScreen>.Instance.OnShowStateChanged += OnCreditScreenShowStateChanged;
    }

    private void OnCreditScreenShowStateChanged(bool isOn)
    {
        if (isOn) return;
        if (!_isEnding) return;
        // Cleared here so that a later hide of the credit screen does not spawn a second door.
        _isEnding = false;
        
        if (NetworkServer.active)
        {
            SpawnDoorAfterDelay(2f).Forget();
        }
    }


    private async UniTask SpawnDoorAfterDelay(float time)
    {
        await UniTask.Delay(System.TimeSpan.FromSeconds(time), false, PlayerLoopTiming.Update, destroyCancellationToken);
        var stageDoorItemEvent = NetworkPoolManager.Get(endingDoorPrefab, transform.position, Quaternion.identity).GetComponent<_02.Scripts.Entity.Item.StageDoorItemEvent>();
        await UniTask.WaitUntil(() => stageDoorItemEvent.isConnected, PlayerLoopTiming.Update, destroyCancellationToken);
        stageDoorItemEvent.OnGotCloser();
    }
}
