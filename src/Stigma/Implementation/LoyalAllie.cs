/*
 * Spawns an allied camp carrying ore at this object's position and counts the objective as done.
 * The server takes the camp from the network pool and registers its NetworkIdentity with
 * Underworld. Each client, on apply, decrements ConditionState from 1 to 0 one frame later, which
 * meets the state <= 0 objective.
 */
using Cysharp.Threading.Tasks;
using Floor;
using Mirror;
using CyvaVan.Util;
using UnityEngine;
using UnityEngine.AddressableAssets;

namespace Stigma.Implementation
{
    public class LoyalAllie : Stigma<int>
    {
        protected override string UpgradeId => "Stigma_LoyalAllie";
        private readonly LazyResource<GameObject> _campWithOre = new("Network/CampWithOre");

        protected override int InitialState => 1;
        protected override bool ConditionObjective(int state) => state <= 0;

        protected override void OnCmdApply()
        {
            base.OnCmdApply();

            // The pooled network object is spawned only on the server.
            if (NetworkServer.active)
            {
                // 광석 든 캠프 소환
                var allieGo = NetworkPoolManager.Get(_campWithOre.Value, transform.position, transform.rotation);
                NetworkSingleton<Underworld>.Instance.RegisterNetworkObject(allieGo.GetComponent<NetworkIdentity>());
            }
        }

        protected override void OnRpcApply()
        {
            DecreaseConditionStateDelayed().Forget();
        }

        private async UniTaskVoid DecreaseConditionStateDelayed()
        {
            await UniTask.DelayFrame(1);

            ConditionState--;
        }

        public override bool Weaved() => true;
    }
}
