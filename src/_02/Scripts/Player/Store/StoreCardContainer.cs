/*
 * Base for store card grids. Once the network manager has loaded, it subscribes to day-cycle
 * status changes, collects the StoreCardGroupUI components under it and calls Refresh. It calls
 * Refresh again whenever the status changes to Night. StoreCards is null until that callback runs.
 */
using System.Collections.Generic;
using System.Linq;
using Cysharp.Threading.Tasks;
using Mirror;
using UnityEngine;
using UnityEngine.UI;

namespace _02.Scripts.Player.Store
{
    [RequireComponent(typeof(GridLayoutGroup))]
    public abstract class StoreCardContainer : NetworkBehaviour
    {
        protected List<StoreCardGroupUI> StoreCards;
        
        protected abstract void Refresh();
        
        private void Awake()
        {
            CustomNetworkManager.RunOnLoaded(() =>
            {
                DayCycleManager.Instance.OnStatusChanging += OnDayChanging;
                StoreCards = GetComponentsInChildren<StoreCardGroupUI>().ToList();
                Refresh();
            }, destroyCancellationToken);
        }

        private void OnDayChanging(DayCycleType cycleType)
        {
            if (cycleType == DayCycleType.Night)
                Refresh();
        }
    }
}
