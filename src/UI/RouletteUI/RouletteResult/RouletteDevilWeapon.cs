/*
 * On the server, takes a pooled instance of the assigned network prefab at the position
 * StigmaHolder gives for the roulette and, if it carries a NetworkIdentity, registers it with the
 * Underworld singleton.
 */
using Floor;
using Mirror;
using Stigma;
using UnityEngine;

namespace UI.RouletteUI.RouletteResult
{
    public class RouletteDevilWeapon : RouletteResult
    {
        [SerializeField] private GameObject networkObjectPrefab;

        protected override void CmdApply()
        {
            var gameObject = NetworkPoolManager.Get(networkObjectPrefab, StigmaHolder.GetRoulettePosition(), Quaternion.identity);
            if (gameObject.TryGetComponent<NetworkIdentity>(out var networkIdentity))
            {
                NetworkSingleton<Underworld>.Instance.RegisterNetworkObject(networkIdentity);
            }
        }
    }
}
