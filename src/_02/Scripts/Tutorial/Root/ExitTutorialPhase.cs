/*
 * Final tutorial step: it spawns an exit item carrying the Exit trait plus a sandbag, and runs the
 * pick-up and eat sub-phases on the exit item. Ending the step records completion on the server,
 * shuts down networking and loads the menu scene.
 */
using Traits;
using CyvaVan.Data;
using Mirror;
using UnityEngine;
using Trait = Data.Traits.Trait;

namespace _02.Scripts.Tutorial.Root
{
    public class ExitTutorialPhase : PhaseQueue, IRootPhase, IUIPhase
    {
        [SerializeField] private string phaseName = "Phase_ExitTutorial";
        [SerializeField] private PickupPhase pickupPhase;
        [SerializeField] private EatTargetPhase eatTargetPhase;

        public string RootPhaseName => phaseName;

        protected override void OnStartPhase()
        {
            global::Data.Items.Item exitSignData = Database.Search<global::Data.Items.Item>("Item_ExitButton");
            // Only this item gets a target and a trait. The sandbag below is spawned without
            // either.
            Item item = ItemDataExtension.Spawn(exitSignData, new Vector2(-1.2f, -1.8f), 
                Quaternion.identity, float.NaN);
            
            global::Data.Items.Item sandbagData = Database.Search<global::Data.Items.Item>("Item_Sandbag");
            ItemDataExtension.Spawn(sandbagData, new Vector2(-3.5f, -0.4f), Quaternion.identity, float.NaN);
            
            Trait data = Database.Search<Trait>("Trait_Exit");
            item.AddTrait(TraitManager.CreateTrait(data));

            pickupPhase.target = item;
            eatTargetPhase.target = item;
            RunPhaseQueue(pickupPhase, eatTargetPhase);
        }

        protected override void OnEndPhase()
        {
            if (NetworkServer.active)
            {
                var player = PlayerManager.Local;

                // A missing local player is recorded with playerId -1.
                StatisticCollector.Collect("tutorialCompleted", new
                {
                    playerId = player != null ? player.PlayerId : -1,
                });
            }
            
            // Stops the host and then the client so both roles shut down, as on the pause-menu
            // quit path.
            CustomNetworkManager.SetDisconnectNormally();
            NetworkManager.singleton.StopHost();
            NetworkManager.singleton.StopClient();
            
            // Pending statistics are flushed before the scene change.
            StatisticCollector.FlushOnQuit();
            SceneLoader.LoadScene("NewMenu", true);
        }
    }
}
