/*
 * Roulette outcomes share one entry point. Apply runs CmdApply when a server is active and then
 * RpcApply on the same instance, and ApplyFromPiece forwards to Apply. The subclasses here act in
 * CmdApply: they spawn pooled objects, spread random weapons or apply a random stigma of a
 * roulette type.
 */
using R3;
using R3.Triggers;
using Mirror;
using ZLinq;
using UnityEngine;

namespace UI.RouletteUI.RouletteResult
{
    public abstract class RouletteResult : NetworkBehaviour
    {
        protected virtual void CmdApply() { }
        protected virtual void RpcApply() { }

        public void Apply()
        {
            // CmdApply runs only on the server, so the authoritative effect happens once, even
            // with no client.
            if (NetworkServer.active)
                CmdApply();
            RpcApply();
        }

        /// <summary>
        /// Subclasses can override this to use the piece the wheel landed on; by default the piece
        /// is ignored.
        /// </summary>
        public virtual void ApplyFromPiece(RoulettePiece piece)
        {
            Apply();
        }
    }

    public class RouletteSpawnObject : RouletteResult
    {
        [SerializeField] private GameObject objectPrefab;
        [SerializeField] private bool isSpawnOnMap;

        protected override void CmdApply()
        {
            // Z is forced to 0. With isSpawnOnMap the object is parented to the current map;
            // otherwise it has no parent.
            var spawnPos = new Vector3(transform.position.x, transform.position.y, 0);
            var parent = isSpawnOnMap ? NetworkSingleton<Floor.Underworld>.Instance.CurrentMap.CurrentValue.transform : null;
            PoolManager.Get(objectPrefab, spawnPos, Quaternion.identity, parent: parent);
        }
    }

    public class RouletteSpawnNetworkObject : RouletteResult
    {
        [SerializeField] private GameObject networkObjectPrefab;

        protected override void CmdApply()
        {
            NetworkPoolManager.Get(networkObjectPrefab, transform.position, Quaternion.identity);
        }
    }

    public class RouletteWeapon : RouletteResult
    {
        [SerializeField] private int count = 2;
        [SerializeField] private Data.Weapons.WeaponRank _rank = Data.Weapons.WeaponRank.Common;

        protected readonly System.Collections.Generic.List<Tutorials.RewordItem> RewordItems = new();

        protected override void CmdApply()
        {
            // Clearing first leaves only this spin's draws in the protected list that subclasses
            // can read.
            RewordItems.Clear();

            // Adds count entries of one weapon each with trait chance 0, so the list is empty only
            // when count is zero or less.
            for (var i = 0; i < count; i++)
            {
                RewordItems.Add(new Tutorials.RewordItem
                {
                    id = NetworkSingleton<BadgeHolder>.Instance.GetRandomAvailableWeaponId(),
                    count = 1,
                    traitChance = 0f,
                });
            }

            if (RewordItems.Count > 0)
                NetworkSingleton<ItemManager>.Instance.SpreadItem(transform.position, RewordItems, 2f);
            else
                Debug.LogWarning("No weapons found for RouletteWeapon.");
        }
    }

    public class RouletteTypeStigma : RouletteResult
    {
        [SerializeField] private Data.Stigma.RouletteType _rouletteType;

        protected override void CmdApply()
        {
            // Asks for a single id of the configured type; a null id means nothing was returned
            // and nothing is applied.
            var stigmaId = NetworkSingleton<Stigma.StigmaHolder>.Instance.GetRandomStigmasByRouletteType(1, _rouletteType).FirstOrDefault();
            if (stigmaId != null)
            {
                NetworkSingleton<Stigma.StigmaHolder>.Instance.ApplyNewStigma(stigmaId);
            }
        }
    }
}
