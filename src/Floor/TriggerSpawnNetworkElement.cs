/*
 * Defers spawning of this map network element until TriggerSpawn runs on the server, and spawns it
 * at most once.
 */
using CyvaVan.Data;
using MapTool;
using Mirror;
using UnityEngine;

namespace Floor
{
    public class TriggerSpawnNetworkElement : MapNetworkElement
    {
        private bool _isAlreadySpawned;

        /// <summary>
        /// The empty override keeps the base Awake from running.
        /// </summary>
        protected override void Awake()
        {
        }

        public void TriggerSpawn()
        {
            if (!NetworkServer.active) return;
            if (_isAlreadySpawned) return;

            SpawnElement();
            OnFloorReady();
            _isAlreadySpawned = true;
        }
    }
}
