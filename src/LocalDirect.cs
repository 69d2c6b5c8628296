/*
 * Base for scene objects that play one of their timelines on a player through a pooled
 * LocalDirecter, which forwards ProductionFunc and ProductionFunc2 back here while it is playing
 * for this object.
 */
using System.Collections.Generic;
using Cysharp.Threading.Tasks;
using CyvaVan.Util;
using Mirror;
using UnityEngine;
using UnityEngine.Playables;

public class LocalDirect : NetworkBehaviour
{
    private static readonly LazyResource<LocalDirecter> LocalDirecterPrefab = new LazyResource<LocalDirecter>("Network/LocalDirecter");

    public List<PlayableAsset> PlayableAssets;
    public Transform PlayerSpawnPoint;
    [SerializeField]
    private bool _changeParent = true;

    [SerializeField]
    private LocalDirecter.BindType _bindType;

    public LocalDirecter.BindType BindType => _bindType;

    /// <summary>
    /// Takes a directer from the network pool and hooks onStopped to it; productIndex selects from
    /// PlayableAssets. The call to the directer's Play waits until that directer has started on the
    /// client, since IsStartClient is reset on every spawn.
    /// </summary>
    public void Play(Player player , System.Action onStopped = null, int productIndex = 0)
    {
        LocalDirecter localDirecter = NetworkPoolManager.Get(LocalDirecterPrefab.Value);
        localDirecter.OnStoppedEvent += onStopped;
        WaitForStartClient(localDirecter, player, productIndex).Forget();
    }

    private async UniTask WaitForStartClient(LocalDirecter localDirecter,Player player ,int productIndex)
    {
        await UniTask.WaitUntil(() => localDirecter.IsStartClient, PlayerLoopTiming.Update);
        localDirecter.Play(this,player,_changeParent, productIndex);
    }

    public override bool Weaved()
    {
        return true;
    }

    public virtual void ProductionFunc(LocalDirecter localDirecter, int index){}
    public virtual void ProductionFunc2(LocalDirecter localDirecter){}
}
